/*
 * Runs the media server process. It first handles --help and --version and exits with 0. With
 * --service on Windows it runs under the Windows service host. Otherwise it runs in the console
 * until Ctrl+C or SIGTERM cancels a shared token. Exit code 2 means the process was started in a
 * mode it cannot use.
 */
using System.Runtime.InteropServices;
using HomeStream.Config;
using HomeStream.Server;

if (args.Contains("--help") || args.Contains("-h"))
{
    Console.WriteLine("HomeStream Media Server\n\nUsage:\n  homestream-server            Run the server (until Ctrl+C).\n  homestream-server --version  Show the version.\n\nUse homestream-settings to set your password, two-step sign-in, the folders to share,\nand to install, start or stop the server as a background service.");
    return 0;
}

if (args.Contains("--version"))
{
    Console.WriteLine(typeof(MediaServer).Assembly.GetName().Version);
    return 0;
}

var store = new ConfigStore(null);

if (args.Contains("--service"))
{
    // launched by Windows as the service.
    if (!OperatingSystem.IsWindows())
    {
        Console.Error.WriteLine("--service is only used on Windows.");
        return 2;
    }
    var serviceLog = new FileLog(store.LogFile, terminal: false);
    // A false return from Run leads to exit code 2 and a pointer to the settings tool's install
    // command.
    if (!HomeStream.Service.WindowsServiceHost.Run(async ct => await new MediaServer(store, serviceLog, "Windows service").RunAsync(ct)))
    {
        Console.Error.WriteLine("This mode is started by Windows. Use 'homestream-settings install' to install the service.");
        return 2;
    }
    return 0;
}

var log = new FileLog(store.LogFile, terminal: true);

using var stop = new CancellationTokenSource();
// Setting e.Cancel stops the runtime from killing the process on Ctrl+C. Cancelling the token then
// lets RunAsync shut down in order.
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

// Linux and macOS stop us by SIGTERM (what every service manager uses).
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
{
    // As with Ctrl+C, cancelling the signal's default handling keeps the process alive until
    // RunAsync returns on the cancelled token.
    ctx.Cancel = true;
    stop.Cancel();
});

// The mode string is only a label handed to MediaServer, alongside the "Windows service" label
// used on the service path.
var mode = args.Contains("--background") ? "background program" : "foreground";

await new MediaServer(store, log, mode).RunAsync(stop.Token);
return 0;
