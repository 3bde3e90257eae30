/*
 * Builds a log-ready record of a failed token operation. Describe chooses a failure kind and a
 * reason and passes any exception text through SecretRedactor. Classify maps exception types onto
 * kinds. The report renders a single line with its UTC time.
 */
using System;
using System.IO;
using System.Net.Http;
using IF.Auth.Provider.Broker;
using IF.Auth.Provider.Broker.Storage;

namespace IF.Unity.Authentication.Scripts
{
    /// <summary>One failed token operation, told for the log without secrets.</summary>
    public sealed class TokenFailureReport
    {
        internal TokenFailureReport(string operation, TokenFailureKind kind, DateTime atUtc, string reason, string detail)
        {
            Operation = operation;
            Kind = kind;
            AtUtc = atUtc;
            Reason = reason;
            Detail = detail;
        }

        public string Operation { get; }
        public TokenFailureKind Kind { get; }
        public DateTime AtUtc { get; }
        public string Reason { get; }

        /// <summary>The redacted exception text, or null when there was no exception.</summary>
        public string Detail { get; }

        /// <summary>
        /// The u format prints universal sortable time with a trailing Z; Detail is left out of
        /// this line.
        /// </summary>
        public string Describe() => $"Token {Operation} failed ({Kind}) at {AtUtc:u}: {Reason}";
    }

    /// <summary>Sorts token failures into the kinds the renewal policy paces differently.</summary>
    public static class TokenFailureClassifier
    {
        public static TokenFailureReport Describe(string operation, Exception exception, DateTime atUtc,
            bool timedOut = false, string reasonCode = null)
        {
            TokenFailureKind kind;
            string reason;
            // A timeout takes precedence over a reason code, which takes precedence over the
            // exception; with none of them the kind is Unknown and the reason is "no token".
            if (timedOut)
            {
                kind = TokenFailureKind.Transient;
                reason = "timed out";
            }
            else if (reasonCode != null)
            {
                // Only the code "no_session" asks for interaction; any other code is Unknown and
                // becomes the reason unchanged.
                kind = reasonCode == "no_session" ? TokenFailureKind.InteractionRequired : TokenFailureKind.Unknown;
                reason = reasonCode;
            }
            else if (exception != null)
            {
                kind = Classify(exception, cancelled: false);
                // Only the message is redacted into the reason; the full exception text, stack
                // included, is redacted into Detail.
                reason = exception.GetType().Name + ": " + SecretRedactor.Redact(exception.Message);
            }
            else
            {
                kind = TokenFailureKind.Unknown;
                reason = "no token";
            }
            return new TokenFailureReport(operation, kind, atUtc, reason,
                exception == null ? null : SecretRedactor.Redact(exception.ToString()));
        }

        public static TokenFailureKind Classify(Exception exception, bool cancelled)
        {
            // The cancelled flag overrides whatever type the exception has.
            if (cancelled) return TokenFailureKind.Transient;
            switch (exception)
            {
                // An AggregateException wrapping exactly one exception is classified by that inner
                // one, recursively; one with several inner exceptions falls to Unknown.
                case AggregateException aggregate when aggregate.InnerExceptions.Count == 1:
                    return Classify(aggregate.InnerException, false);
                // Cases are tested top to bottom, so an exception matching several takes the
                // first; TaskCanceledException derives from OperationCanceledException and so
                // counts as Transient.
                case InteractionRequiredException _:
                    return TokenFailureKind.InteractionRequired;
                case BrokerAuthenticationException _:
                    return TokenFailureKind.Refused;
                case BrokerUnavailableException _:
                case BrokerDiscoveryException _:
                case TokenStoreLockTimeoutException _:
                case HttpRequestException _:
                case TimeoutException _:
                case OperationCanceledException _:
                case IOException _:
                    return TokenFailureKind.Transient;
                default:
                    return TokenFailureKind.Unknown;
            }
        }
    }
}
