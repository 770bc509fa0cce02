using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Sollanex.Core.Data;
using Sollanex.Core.Search;

namespace Sollanex.Core;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the per-user SQLite context (snake_case naming through every migration —
    /// the design rule that lets the same migrations run on the future Postgres host) and the time source.</summary>
    public static IServiceCollection AddSollanexData(this IServiceCollection services, string connectionString)
    {
        services.AddDbContext<SollanexDbContext>(options =>
            options.UseSqlite(connectionString)
                .UseSnakeCaseNamingConvention()
                .ConfigureWarnings(w => w.Ignore(CoreEventId.PossibleIncorrectRequiredNavigationWithQueryFilterInteractionWarning)),
            // both scoped — scope validation rejects a scoped DbContext inside a singleton
            contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
        // A single shared TimeProvider lets tests register a fake clock in its place, so
        // time-dependent code never reads the system clock directly.
        services.AddSingleton(TimeProvider.System);
        // Scoped like the context it queries, so each request gets its own ProjectSearch and
        // DbContext.
        services.AddScoped<ProjectSearch>();
        return services;
    }
}
