/*
 * When PERAKENDE_DESKTOP_CONTROL is "1" and standard input is redirected, reads commands from
 * stdin and stops the host on "shutdown". It first waits for any running cloud restore to finish.
 */
using Microsoft.Extensions.Hosting;

namespace PerakendeSatis.Services;

public sealed class DesktopControlWorker : BackgroundService
{
    private readonly IHostApplicationLifetime _lifetime;
    public DesktopControlWorker(IHostApplicationLifetime lifetime) => _lifetime = lifetime;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (Environment.GetEnvironmentVariable("PERAKENDE_DESKTOP_CONTROL") != "1" || !Console.IsInputRedirected)
            return;
        while (!stoppingToken.IsCancellationRequested)
        {
            var command = await Console.In.ReadLineAsync(stoppingToken);
            // A null line means stdin closed, which is handled like shutdown. Restoring is polled
            // every 200 ms so the host never stops in the middle of a restore. Any other line is
            // ignored.
            if (command == "shutdown" || command == null)
            {
                while (CloudRestoreRuntime.Restoring) await Task.Delay(200, stoppingToken);
                _lifetime.StopApplication();
                return;
            }
        }
    }
}
