using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace HomeStream.Service;

/// <summary>Runs the server under the Windows service manager.</summary>
public static class WindowsServiceHost
{
    /// <summary>Runs <paramref name="run"/> as the Windows service and returns true; false when Windows did not start this process as a service.</summary>
    public static bool Run(Func<CancellationToken, Task> run)
    {
        if (!WindowsServiceHelpers.IsWindowsService()) return false;
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(o => o.ServiceName = "HomeStream");
        builder.Services.AddHostedService(_ => new Runner(run));
        builder.Build().Run();
        return true;
    }

    private sealed class Runner(Func<CancellationToken, Task> run) : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => run(stoppingToken);
    }
}
