/*
 * Serves the bundled Saudi region and city list, in its listed order, as JSON on the reference
 * cities route.
 */
using Microsoft.AspNetCore.Http.HttpResults;

namespace Sollanex.Api.Modules.Reference;

public static class ReferenceEndpoints
{
    public static IEndpointRouteBuilder MapReferenceEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/reference/cities", (SaudiCities cities) => TypedResults.Ok(cities.Regions))
           .WithTags("Reference");
        return app;
    }
}
