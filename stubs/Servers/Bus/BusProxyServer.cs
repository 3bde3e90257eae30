// Stand-in for the bus proxy: the program opens an HTTP/2 extended CONNECT tunnel (protocol "amqp") with a personal
// access token the APM API stand-in issued; the proxy checks the token (known, unexpired, with a grid and "read" scope)
// and joins the tunnel to the local RabbitMQ broker (RABBITMQ_HOST / RABBITMQ_PORT). The proxy manages the broker
// login: it puts its own broker credentials into the client's AMQP Connection.StartOk (the client sends placeholders);
// everything else passes through untouched. Cleartext HTTP/2 (prior knowledge) on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Servers.Api;

namespace Servers.Bus;

/// <summary>
/// BusProxyOptions reads the listen port, the broker host and port, and the broker user and
/// password from environment variables once, when it is constructed; when they are missing it falls
/// back to loopback, 5672 and guest. StartAsync starts a loopback Kestrel app that speaks HTTP/2
/// only and sends every request to HandleAsync. HandleAsync checks the CONNECT request, the token
/// and the scope, then opens the broker socket, and it answers 400, 401, 403 or 502 before it
/// accepts any tunnel. Two copy loops then share one linked token. LoginThenPump forwards whole
/// frames until the first class 10, method 11 method frame, whose response StartOkWithLogin
/// rebuilds with a new length prefix, and then it copies the rest raw. When either direction ends,
/// the token is cancelled so that the other loop stops too.
/// </summary>
public sealed class BusProxyOptions
{
    public int Port { get; set; }
    public string BrokerHost { get; set; } = Environment.GetEnvironmentVariable("RABBITMQ_HOST") is { Length: > 0 } h ? h : "127.0.0.1";
    public int BrokerPort { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("RABBITMQ_PORT"), out var p) ? p : 5672;
    public string BrokerUser { get; set; } = Environment.GetEnvironmentVariable("RABBITMQ_USER") is { Length: > 0 } u ? u : "guest";
    public string BrokerPassword { get; set; } = Environment.GetEnvironmentVariable("RABBITMQ_PASSWORD") is { Length: > 0 } w ? w : "guest";
}

public sealed class BusProxyServer : IAsyncDisposable
{
    public const string Protocol = "amqp";
    private readonly BusProxyOptions _options;
    private WebApplication _app;
    private int _tunnels;

    private BusProxyServer(BusProxyOptions options) => _options = options;

    /// <summary>http://127.0.0.1:port, the address the "enter instance" answer names as the bus proxy.</summary>
    public string Address { get; private set; }

    /// <summary>Tunnels opened so far.</summary>
    public int Tunnels => Volatile.Read(ref _tunnels);

    public static async Task<BusProxyServer> StartAsync(BusProxyOptions options)
    {
        var server = new BusProxyServer(options);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port, l => l.Protocols = HttpProtocols.Http2));
        builder.Logging.ClearProviders();
        server._app = builder.Build();
        server._app.Run(server.HandleAsync);
        await server._app.StartAsync();
        server.Address = server._app.Urls.First().Replace("[::]", "127.0.0.1").TrimEnd('/');
        return server;
    }

    private async Task HandleAsync(HttpContext http)
    {
        var connect = http.Features.Get<IHttpExtendedConnectFeature>();
        if (connect == null || !connect.IsExtendedConnect || connect.Protocol != Protocol)
        {
            http.Response.StatusCode = 400;
            return;
        }
        var authorization = http.Request.Headers.Authorization.ToString();
        var token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : null;
        if (token == null || !SecurityArea.Issued.TryGetValue(token, out var pat) || pat.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            http.Response.StatusCode = 401;
            return;
        }
        if (pat.GridSecondaryId == null || !pat.Scopes.Contains("read"))
        {
            http.Response.StatusCode = 403;
            return;
        }

        using var broker = new TcpClient { NoDelay = true };
        try { await broker.ConnectAsync(_options.BrokerHost, _options.BrokerPort, http.RequestAborted); }
        catch (SocketException)
        {
            http.Response.StatusCode = 502;
            return;
        }

        var tunnel = await connect.AcceptAsync();
        Interlocked.Increment(ref _tunnels);
        var brokerStream = broker.GetStream();
        using var done = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted);
        await Task.WhenAny(LoginThenPump(tunnel, brokerStream, done.Token), Pump(brokerStream, tunnel, done.Token));
        done.Cancel();
    }

    /// <summary>
    /// Passes the client's protocol header and frames on until its Connection.StartOk (class 10, method 11), whose
    /// PLAIN response is replaced by the proxy's broker login; then pumps the rest unread.
    /// </summary>
    private async Task LoginThenPump(Stream client, Stream broker, CancellationToken cancellationToken)
    {
        try
        {
            var header = new byte[8];
            await client.ReadExactlyAsync(header, cancellationToken);
            await broker.WriteAsync(header, cancellationToken);
            while (true)
            {
                var head = new byte[7];
                await client.ReadExactlyAsync(head, cancellationToken);
                var size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(3));
                var rest = new byte[size + 1];
                await client.ReadExactlyAsync(rest, cancellationToken);
                if (head[0] == 1 && size >= 4 && rest[0] == 0 && rest[1] == 10 && rest[2] == 0 && rest[3] == 11)
                {
                    var payload = StartOkWithLogin(rest.AsSpan(0, size));
                    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(3), payload.Length);
                    await broker.WriteAsync(head, cancellationToken);
                    await broker.WriteAsync(payload, cancellationToken);
                    await broker.WriteAsync(new byte[] { 0xCE }, cancellationToken);
                    await broker.FlushAsync(cancellationToken);
                    break;
                }
                await broker.WriteAsync(head, cancellationToken);
                await broker.WriteAsync(rest, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is EndOfStreamException) { return; }
        await Pump(client, broker, cancellationToken);
    }

    private byte[] StartOkWithLogin(ReadOnlySpan<byte> payload)
    {
        var at = 4;
        at += 4 + System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(payload.Slice(at));   // client properties
        at += 1 + payload[at];                                                                     // mechanism
        var responseAt = at;
        at += 4 + System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(payload.Slice(at));   // response
        var login = System.Text.Encoding.UTF8.GetBytes("\0" + _options.BrokerUser + "\0" + _options.BrokerPassword);
        var rewritten = new byte[responseAt + 4 + login.Length + (payload.Length - at)];
        payload.Slice(0, responseAt).CopyTo(rewritten);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(rewritten.AsSpan(responseAt), login.Length);
        login.CopyTo(rewritten, responseAt + 4);
        payload.Slice(at).CopyTo(rewritten.AsSpan(responseAt + 4 + login.Length));
        return rewritten;
    }

    private static async Task Pump(Stream from, Stream to, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                await to.FlushAsync(cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
