using System.Collections.Concurrent;
using Syncfusion.DocIO.DLS;
using Syncfusion.Drawing;

namespace Sollanex.Api.Modules.Signing;

/// <summary>
/// Makes a DOCX keep the font it was set in when it is rendered to a PDF.
///
/// The converter raises SubstituteFont for every font it cannot use, passing the requested
/// family and style; the handler hands back the bytes of the closest installed face as a stream.
/// </summary>
public static class PdfFonts
{
    /// <summary>
    /// Each call adds another handler to the document, so attach once per WordDocument.
    /// </summary>
    public static void Attach(WordDocument document) =>
        document.FontSettings.SubstituteFont += (_, args) =>
        {
            try
            {
                var bold = args.FontStyle.HasFlag(FontStyle.Bold);
                var data = StandIn(args.OriginalFontName ?? "", bold);
                if (data is not null)
                    args.AlternateFontStream = new MemoryStream(data, writable: false);
            }
            catch
            {
                // Leaving AlternateFontStream unset lets the converter fall back on its own.
            }
        };

    /// <summary>
    /// The closest installed face for a family the document asks for, with its exact bytes.
    /// Candidates run from the name itself to a metric-compatible stand-in, so a font nobody has
    /// still lands near its own metrics.
    /// </summary>
    public static byte[]? StandIn(string family, bool bold)
    {
        foreach (var candidate in Candidates(family, bold))
        {
            var path = Find(candidate);
            if (path is null) continue;
            var data = Read(path);
            if (data is not null) return data;
        }
        // Nothing matched: any readable installed face, non-bold files first.
        foreach (var path in Installed.Value.OrderBy(p => Path.GetFileName(p).Contains("bold", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
        {
            var data = Read(path);
            if (data is not null) return data;
        }
        return null;
    }

    private static IEnumerable<string> Candidates(string family, bool bold)
    {
        var f = family.Trim().ToLowerInvariant();
        var compact = f.Replace(" ", "");
        if (compact.Length > 0)
        {
            yield return bold ? family.Trim() + " Bold" : family.Trim();
            yield return bold ? compact + "-bold" : compact + "-regular";
            // Bold file names often drop the spaces and append "bd", as in the example.
            yield return bold ? compact + "bd" : compact; // Times New Roman → timesbd.ttf
        }

        // Metric-compatible stand-ins, matched by what the family is rather than its exact name.
        var serif = f.Contains("times") || f.Contains("georgia") || f.Contains("cambria") ||
                    f.Contains("garamond") || f.Contains("book") || f.Contains("palatino") ||
                    f.Contains("traditional") || f.Contains("serif") && !f.Contains("sans");
        var mono = f.Contains("courier") || f.Contains("mono") || f.Contains("consolas");
        var substituteFile = mono
            ? new[] { "LiberationMono", "Cousine" }
            : serif
                ? new[] { "LiberationSerif", "Tinos" }
                : new[] { "LiberationSans", "Arimo" };
        foreach (var name in substituteFile)
            yield return bold ? name + "-Bold" : name + "-Regular";

        var substitute = mono ? bold ? new[] { "Courier New Bold", "courbd", "DejaVuSansMono-Bold", "Menlo" }
                                     : new[] { "Courier New", "cour", "DejaVuSansMono", "Menlo", "NotoSansMono-Regular" }
                     : serif ? bold ? new[] { "Times New Roman Bold", "timesbd", "DejaVuSerif-Bold", "NotoSerif-Bold", "Georgia Bold" }
                                    : new[] { "Times New Roman", "times", "DejaVuSerif", "NotoSerif-Regular", "Georgia" }
                             : bold ? new[] { "Arial Bold", "arialbd", "DejaVuSans-Bold", "NotoSans-Bold", "segoeuib" }
                                    : new[] { "Arial", "arial", "DejaVuSans", "NotoSans-Regular", "segoeui", "Helvetica" };
        foreach (var name in substitute) yield return name;

        // Last resort: common sans faces.
        foreach (var name in new[] { "Arial", "arial", "DejaVuSans", "NotoSans-Regular" })
            yield return name;
    }

    /// <summary>
    /// Only the file name, without extension, is compared, so "Arial Bold" matches only a file
    /// named exactly that. The first hit in ordinal path order wins.
    /// </summary>
    private static string? Find(string name) =>
        Installed.Value.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p)
            .Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A failed read is cached as null too, so an unreadable file is tried once per process and
    /// then skipped.
    /// </summary>
    private static byte[]? Read(string path) =>
        Files.GetOrAdd(path, p =>
        {
            try { return File.ReadAllBytes(p); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        });

    private static IReadOnlyList<string> FindInstalled()
    {
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"));
        }
        else if (OperatingSystem.IsMacOS())
        {
            roots.AddRange(new[] { "/System/Library/Fonts", "/Library/Fonts" });
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Fonts"));
        }
        else
        {
            roots.AddRange(new[] { "/usr/share/fonts", "/usr/local/share/fonts" });
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "fonts"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"));
        }

        var found = new List<string>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 6 };
        // Roots whose special folder resolves to an empty path are dropped, and duplicates are
        // scanned only once.
        foreach (var root in roots.Where(r => r.Length > 0).Distinct())
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                found.AddRange(Directory.EnumerateFiles(root, "*", options)
                    .Where(p => p.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
                                p.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Sorting makes the choice among same-named files repeatable across runs and machines with
        // the same fonts.
        return found.OrderBy(p => p, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Holds the full bytes of every face ever read, for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]?> Files = new(StringComparer.Ordinal);
    // One installed-font scan per process.
    private static readonly Lazy<IReadOnlyList<string>> Installed = new(FindInstalled);
}
