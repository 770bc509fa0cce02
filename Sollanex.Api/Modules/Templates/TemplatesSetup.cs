/*
 * Works out where templates are read from, resolving both paths against the content root.
 */
namespace Sollanex.Api.Modules.Templates;

/// <summary>Where Templates are, and what opens them.</summary>
public sealed record TemplatesSetup(string Path, string? Pack = null, string? AppKey = null)
{
    public static TemplatesSetup From(IConfiguration config, IHostEnvironment env, string? appKey = null)
    {
        // Without Templates:Path, the folder defaults to three levels above the content root.
        var folder = System.IO.Path.GetFullPath(config["Templates:Path"] ?? System.IO.Path.Combine("..", "..", "..", "templates"), env.ContentRootPath);

        var pack = config["Templates:Pack"];
        // An empty pack setting counts as no pack, so TemplateFiles.Open reads the folder.
        return new TemplatesSetup(folder, pack is { Length: > 0 } ? System.IO.Path.GetFullPath(pack, env.ContentRootPath) : null, appKey);
    }
}
