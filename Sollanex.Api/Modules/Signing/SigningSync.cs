namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// Brings signing requests up to date on a schedule, once a minute, unless
/// maintenance is switched off in configuration.
/// </summary>
public sealed class SigningSync : BackgroundService
{
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(60);

    private readonly IServiceScopeFactory scopes;
    private readonly IConfiguration config;
    private readonly TimeProvider clock;

    private readonly ILogger<SigningSync> log;

    public SigningSync(IServiceScopeFactory scopes, IConfiguration config, TimeProvider clock, ILogger<SigningSync> log)
    {
        this.scopes = scopes;
        this.config = config;
        this.clock = clock;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The setting defaults to true, so maintenance runs unless the key is present and false;
        // returning here ends the service without a pass.
        if (!config.GetValue("Engine:RunMaintenance", true))
        {
            return;
        }

        try
        {
            // The first pass waits ten seconds after start; the delay goes through the injected
            // clock so tests can advance time.
            await Task.Delay(TimeSpan.FromSeconds(10), clock, stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(scopes, stoppingToken);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    log.LogWarning(
                        error,
                        "Bringing signing requests up to date failed; it will run again in a minute");
                }

                // The minute is counted from the end of a pass, so a slow pass pushes later ones
                // back.
                await Task.Delay(Every, clock, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Runs a single pass in its own scope and returns how many requests were brought up to date.
    /// </summary>
    public static async Task<int> RunOnceAsync(
        IServiceScopeFactory scopes,
        CancellationToken ct)
    {
        // Each pass gets a fresh scope so scoped services are disposed after it.
        await using var scope = scopes.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<SigningService>();
        return await service.SyncAllAsync(ct);
    }
}
