using System.Diagnostics;

namespace Sollanex.Api.Infrastructure;

/// <summary>
/// Stops the engine when the process that spawned it ends.
/// </summary>
/// <remarks>
/// The engine is passed the app's process id as <c>Engine:ParentPid</c> and
/// polls it every two seconds.
/// </remarks>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Security", "CA1416:Validate platform compatibility")]
public sealed class ParentWatch(IConfiguration config, IHostApplicationLifetime lifetime,
    ILogger<ParentWatch> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without a parent id, or with one that does not parse, there is nothing to watch and the
        // engine runs until stopped some other way.
        if (!int.TryParse(config["Engine:ParentPid"], out var pid))
        {
            return;
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            if (!IsRunning(pid))
            {
                log.LogInformation("The Sollanex app ({Pid}) has exited; stopping the engine", pid);
                lifetime.StopApplication();
                return;
            }
            // Cancelling during the delay throws, which ends the service when the host shuts down.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // The pid can be reused by an unrelated process after the app exits; a reused id reads
            // as still running.
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false; // no such process
        }
    }
}
