/*
 * Registers a "replay" console command with three subcommands, each of which turns a time range
 * into a replay request. last60s and last5m build a window ending at the current UTC time, and
 * period takes two required DateTime arguments and converts them to UTC. ReplayHelperAsync binds
 * the trace receiver to a new routing key, then sends a ReplayRequestMessage carrying that key,
 * and reports the outcome on the command's output, returning 0 on success or -1 after writing the
 * error message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Analytics.Messages;
using IF.APM.Client.Direct;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.UI.Console.Scripts;
using McMaster.Extensions.CommandLineUtils;
using RabbitMQ.Client;
using IF.Unity.Diagnostics.Scripts;

namespace Scenes.Grid.Scenes.Trace.Scripts.Console
{
    internal class RequestReplayConsoleCommand : StrictMonoBehaviour
    {
        public ResourceAffinityProviderControl ResourceAffinityProvider;
        public ApiClientProviderControl ApiClientProvider;
        /// <summary>
        /// Supplies the connection, exchange name and trace receiver each request uses.
        /// </summary>
        public DiagnosticsReceiverControl DiagnosticsReceiver;

        protected override void Start()
        {
            // ConsoleApplicationControl must be on the same GameObject, and the commands exist
            // only once Start has run.
            var consoleApplicationControl = this.gameObject.GetComponent<ConsoleApplicationControl>();
            consoleApplicationControl.Application
                .ChildCommand("replay", cmd =>
                {
                    cmd.Description = "Request replays of events in the past. *Requires a running Nexus*";

                    cmd.ChildCommand("last60s", replaylast60s =>
                    {
                        replaylast60s.Description = "Replays the last 60 seconds of events";
                        replaylast60s.OnExecuteAsync(async cancellationToken =>
                        {
                            // The window is taken when the command executes, not when it is
                            // registered.
                            var end = DateTime.UtcNow;
                            var begin = end - TimeSpan.FromSeconds(60);

                            await ReplayHelperAsync(begin, end, replaylast60s.Out, cancellationToken).ConfigureAwait(false);
                        });
                    });

                    cmd.ChildCommand("last5m", replaylast5m =>
                    {
                        replaylast5m.Description = "Replays the last 5 minutes of events";
                        replaylast5m.OnExecuteAsync(async cancellationToken =>
                        {
                            var end = DateTime.UtcNow;
                            var begin = end - TimeSpan.FromMinutes(5);

                            await ReplayHelperAsync(begin, end, replaylast5m.Out, cancellationToken).ConfigureAwait(false);
                        });
                    });

                    cmd.ChildCommand("period", replayperoidcmd =>
                    {
                        // Required arguments, so the command is rejected by the parser when either
                        // is missing.
                        var begin = replayperoidcmd.Argument<DateTime>("begin", "Begin date time (2020-11-05T13:45:30 or 2020-11-05)")
                            .IsRequired();
                        var end = replayperoidcmd.Argument<DateTime>("end", "End date time (2020-11-05T13:45:30 or 2020-11-05)")
                            .IsRequired();

                        replayperoidcmd.Description = "Replays the events between the specified date/times. Replays are limited to a max span of 15 minutes.";

                        replayperoidcmd.OnExecuteAsync(async cancellationToken =>
                        {
                            // ToUniversalTime treats a value of unspecified kind as local time, so
                            // input without an offset is read in the machine's time zone.
                            var beginDateTime = begin.ParsedValue.ToUniversalTime();
                            var endDateTime = end.ParsedValue.ToUniversalTime();

                            await ReplayHelperAsync(beginDateTime, endDateTime, replayperoidcmd.Out, cancellationToken).ConfigureAwait(false);
                        });
                    });
                });
        }

        private async Task<int> ReplayHelperAsync(DateTime beginDateTime, DateTime endDateTime, TextWriter @out, CancellationToken cancellationToken)
        {
            var log = new DebugLogger<RequestClient>();
            
            try
            {
                // A fresh client per request, built on the receiver's connection and exchange.
                using (var client = new RequestClient(log, DiagnosticsReceiver.Connection, DiagnosticsReceiver.TraceReceiver.ExchangeName))
                {
                    // Unique per request, so the reply route for this replay is not shared with
                    // any other request.
                    var replyToRoutingKey = Guid.NewGuid().ToString();

                    // Bound before the request is sent, so replies cannot arrive before the
                    // receiver listens on the key.
                    await DiagnosticsReceiver
                        .TraceReceiver
                        .BindToAdditionalRoutingKeyAsync(replyToRoutingKey, cancellationToken);

                    await client.SendAsync(new ReplayRequestMessage
                            {
                                TrackedOn      = DateTime.UtcNow,
                                BeginDateTime  = beginDateTime,
                                EndDateTime    = endDateTime,
                                ReplyToRoutingKey = replyToRoutingKey
                            }, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);

                    // Confirms submission only; the replayed events arrive later through the trace
                    // receiver.
                    @out.WriteLine("Replay request submitted.");
                }

                return 0;
            }
            catch (Exception e)
            {
                // Any exception, including cancellation, is reported as a failure with its message
                // instead of being rethrown.
                @out.WriteLine($"Failed to send replay request: {e.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Client used only for sending the request.
        /// </summary>
        private class RequestClient :
            SparseDiagnosticClient
        {
            public RequestClient(Microsoft.Extensions.Logging.ILogger log, IConnection connection, string exchangeName)
                : base(log, connection, exchangeName)
            {
            }

            /// <summary>
            /// An empty override, so leaving the using block does no teardown of the connection it
            /// was given.
            /// </summary>
            public override void Dispose()
            {
            }
        }
    }
}
