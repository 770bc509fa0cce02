using System.Text.Json;

namespace Sollanex.Api.Modules.Reference;

/// <summary>One city, by its English name and its Arabic one; either name resolves
/// to the same city.</summary>
public sealed record SaudiCity(string Name, string NameAr);

/// <summary>A region, and the cities of it, in the order they are listed.</summary>
public sealed record SaudiRegion(string Region, string RegionAr, IReadOnlyList<SaudiCity> Cities);

/// <summary>Saudi Arabia by region, read once from a bundled list.</summary>
public sealed class SaudiCities
{
    /// <summary>Every known name, in either language, to its canonical English name.</summary>
    private readonly Dictionary<string, string> _canonical = new(StringComparer.OrdinalIgnoreCase);

    public SaudiCities()
    {
        // Exactly one resource must end in saudi-cities.json; none or two throws at construction.
        using var stream = typeof(SaudiCities).Assembly.GetManifestResourceStream(
            typeof(SaudiCities).Assembly.GetManifestResourceNames().Single(n => n.EndsWith("saudi-cities.json")))!;

        Regions = JsonSerializer.Deserialize<List<SaudiRegion>>(
            stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        // Both languages resolve to the same canonical name.
        foreach (var city in Regions.SelectMany(r => r.Cities))
        {
            // Names are compared without regard to case, so a later city with the same name
            // overwrites an earlier one.
            _canonical[city.Name] = city.Name;
            _canonical[city.NameAr] = city.Name;
        }
    }

    public IReadOnlyList<SaudiRegion> Regions { get; }

    /// <summary>What a supplied name is recorded as, or null when this list
    /// doesn't know it.</summary>
    public string? Canonical(string name) => _canonical.GetValueOrDefault(name.Trim());
}
