// Shared hosting for the stand-in servers: Kestrel on 127.0.0.1, a given port (0 = any free one).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Servers;

public abstract class StandInHost : IAsyncDisposable
{
    private WebApplication _app;

    /// <summary>The address the server listens on, e.g. http://127.0.0.1:5081 (no trailing slash).</summary>
    public string Address { get; private set; }

    protected async Task StartAsync(int port, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        if (Environment.GetEnvironmentVariable("STANDIN_LOG") == "1") builder.Logging.AddConsole();
        _app = builder.Build();
        map(_app);
        await _app.StartAsync();
        Address = _app.Urls.First().TrimEnd('/');
    }

    public async ValueTask DisposeAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
