// Starts the stand-in servers on 127.0.0.1 until Ctrl+C / SIGTERM.
//   dotnet run --project stubs/Servers -- [--signin-port N] [--api-port N] [--shoebox-port N] [--bus-port N] [--data FOLDER] [--publish-demo]
// Settings also from STANDIN_SIGNIN_PORT, STANDIN_API_PORT, STANDIN_SHOEBOX_PORT, STANDIN_BUS_PORT, STANDIN_DATA; defaults 5081 (sign-in),
// 5080 (API), 5082 (Shoebox), 5083 (bus proxy), ServerData/ beside the program.
using Servers;
using Servers.Api;
using Servers.Shoebox;
using Servers.SignIn;

string Setting(string arg, string variable, string fallback)
{
    var i = Array.IndexOf(args, arg);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? v : fallback;
}

var data = StandInData.Load(Setting("--data", "STANDIN_DATA", StandInData.DefaultFolder));
await using var signIn = await SignInServer.StartAsync(new SignInOptions
{
    Port = int.Parse(Setting("--signin-port", "STANDIN_SIGNIN_PORT", "5081")), Data = data
});
await using var api = await ApiServer.StartAsync(new ApiOptions
{
    Port = int.Parse(Setting("--api-port", "STANDIN_API_PORT", "5080")), Data = data, Issuer = signIn.Address
});
await using var shoebox = await ShoeboxServer.StartAsync(int.Parse(Setting("--shoebox-port", "STANDIN_SHOEBOX_PORT", "5082")));
Console.WriteLine($"Sign-in service (OIDC issuer): {signIn.Address}");
Console.WriteLine($"APM HTTP API: {api.Address}/api");
Console.WriteLine($"Shoebox service: {shoebox.Address}");
await using var bus = await Servers.Bus.BusProxyServer.StartAsync(new Servers.Bus.BusProxyOptions
    { Port = int.Parse(Setting("--bus-port", "STANDIN_BUS_PORT", "5083")) });
Console.WriteLine($"Bus proxy: {bus.Address}");
using var publishing = new CancellationTokenSource();
var demo = args.Contains("--publish-demo")
    ? Servers.Bus.TelemetryPublisher.RunDemoAsync(new Servers.Bus.BusProxyOptions(), data.Read<BusData>("bus")?.Exchange ?? "apm.telemetry",
        new GridStore(data).Grids.Select(g => g.SecondaryId).ToList(), publishing.Token)
    : Task.CompletedTask;
if (args.Contains("--publish-demo")) Console.WriteLine("Publishing a demo trace a second for every grid to the telemetry exchange");

var stop = new TaskCompletionSource();
using var onInt = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var onTerm = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await Task.WhenAny(stop.Task, demo);
if (demo.IsFaulted) Console.Error.WriteLine("Demo publisher stopped: " + demo.Exception.GetBaseException().Message);
else await stop.Task;
publishing.Cancel();
