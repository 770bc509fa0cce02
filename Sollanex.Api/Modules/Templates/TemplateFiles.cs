using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sollanex.Api.Modules.Templates;

/// <summary>The bundled template files. They are read the same way whether they lie in a
/// folder (<see cref="FolderTemplateFiles"/>) or in a sealed pack (<see cref="PackedTemplateFiles"/>).</summary>
public abstract class TemplateFiles
{
    /// <summary>One per template folder, in order.</summary>
    public abstract IReadOnlyList<string> Ids { get; }
    /// <summary>
    /// Whether that file exists under the template; the path parts are joined below the id.
    /// </summary>
    public abstract bool Has(string id, params string[] path);

    /// <summary>Whether a folder is there at all, which says nothing about what is in it.</summary>
    public abstract bool HasFolder(string id, params string[] folder);

    /// <summary>
    /// Throws when the file isn't there, as it does in both kinds of files.
    /// </summary>
    public abstract string Read(string id, params string[] path);

    /// <summary>Names, not paths, of the files with that ending that lie directly in the folder.</summary>
    public abstract IReadOnlyList<string> Names(string id, string ending, params string[] folder);

    /// <summary>The pack when one is configured, otherwise the folder.</summary>
    public static TemplateFiles Open(TemplatesSetup setup) => setup.Pack is not null
        ? PackedTemplateFiles.Open(setup.Pack, setup.AppKey)
        : new FolderTemplateFiles(setup.Path);
}

/// <summary>The way it has always been: the folder itself.</summary>
public sealed class FolderTemplateFiles(string root) : TemplateFiles
{
    /// <summary>
    /// Each path part becomes one segment under root and id, so "a", "b.json" reads
    /// root/id/a/b.json.
    /// </summary>
    private string At(string id, string[] path) => Path.Combine([root, id, .. path]);

    /// <summary>
    /// Ordinal order keeps the ids in the same order on every machine and culture. A missing root
    /// throws rather than reporting no templates.
    /// </summary>
    public override IReadOnlyList<string> Ids =>
        Directory.Exists(root)
            ? [.. Directory.GetDirectories(root).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal)]
            : throw new InvalidDataException($"There is no templates folder at {root}.");

    public override bool Has(string id, params string[] path) => File.Exists(At(id, path));

    public override bool HasFolder(string id, params string[] folder) => Directory.Exists(At(id, folder));

    public override string Read(string id, params string[] path) => File.ReadAllText(At(id, path));

    /// <summary>
    /// A missing folder gives an empty list instead of throwing.
    /// </summary>
    public override IReadOnlyList<string> Names(string id, string ending, params string[] folder) =>
        Directory.Exists(At(id, folder)) ? [.. Directory.GetFiles(At(id, folder), "*" + ending).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal)] : [];
}

/// <summary>The templates sealed into this build, and opened with what this build has.
/// Whatever doesn't open them has been changed, or belongs to another build's key.</summary>
public sealed class PackedTemplateFiles : TemplateFiles
{
    /// <summary>The five letters every sealed file that is readable promises. Asking
    /// first is the difference between "there are no templates here" and "these are
    /// damaged".</summary>
    private static readonly byte[] Mark = "TZTP1"u8.ToArray();
    /// <summary>
    /// A pack is the mark, then a 12-byte nonce, the ciphertext and a 16-byte tag, so anything
    /// under 33 bytes can't be one.
    /// </summary>
    private const int NonceSize = 12, TagSize = 16;
    private readonly Dictionary<string, string> _files;
    private PackedTemplateFiles(Dictionary<string, string> files) => _files = files;

    public static PackedTemplateFiles Open(string pack, string? appKey)
    {
        // The engine's half is stamped into this assembly's metadata; the other half comes from
        // the app.
        var engineHalf = typeof(PackedTemplateFiles).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "TemplatesKey")?.Value;

        // Both halves must be non-empty, because a key made from one alone wouldn't open the pack.
        if ((engineHalf, appKey) is not ({ Length: > 0 } engine, { Length: > 0 } app))
            throw new InvalidDataException("The templates are sealed and this engine wasn't given what opens them.");

        if (!File.Exists(pack))
            throw new InvalidDataException($"There are no templates at {pack}.");

        try
        {
            // Both halves are hex text, so anything that isn't hex fails here as a
            // FormatException.
            return new PackedTemplateFiles(Unseal(File.ReadAllBytes(pack), Convert.FromHexString(engine), Convert.FromHexString(app)));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or InvalidDataException)
        {
            // Every way of failing to open is reported as a single InvalidDataException, with the
            // cause kept inside.
            throw new InvalidDataException("The templates couldn't be opened: they were changed, or belong to another build.", ex);
        }
    }

    /// <summary>
    /// The result maps slash-joined paths such as "id/folder/file" to the file text.
    /// </summary>
    public static Dictionary<string, string> Unseal(byte[] pack, byte[] enginePart, byte[] appPart)
    {
        if (pack.Length < Mark.Length + NonceSize + TagSize || !pack.AsSpan(0, Mark.Length).SequenceEqual(Mark))
            throw new InvalidDataException("Not a templates pack.");

        // Both halves, so that neither one alone opens it.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, [.. enginePart, .. appPart], 32, info: "templates"u8.ToArray());
        var nonce = pack.AsSpan(Mark.Length, NonceSize);
        // For a 1000-byte pack this is 1000 − 5 − 12 − 16 = 967 bytes of ciphertext, and GCM gives
        // back the same number of plaintext bytes.
        var sealed_ = pack.AsSpan(Mark.Length + NonceSize, pack.Length - Mark.Length - NonceSize - TagSize);
        var tag = pack.AsSpan(pack.Length - TagSize);

        var compressed = new byte[sealed_.Length];
        // The mark is bound in as associated data, so a pack with a changed header fails the tag
        // check.
        using (var aes = new AesGcm(key, TagSize))
            aes.Decrypt(nonce, sealed_, tag, compressed, associatedData: Mark);

        using var gzip = new System.IO.Compression.GZipStream(new MemoryStream(compressed), System.IO.Compression.CompressionMode.Decompress);
        // A JSON null gives the empty-pack error instead of a null dictionary.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(gzip) ?? throw new InvalidDataException("An empty templates pack.");
    }

    private static string Key(string id, string[] path) => string.Join('/', [id, .. path]);

    /// <summary>
    /// Every key holds at least one '/'; a key without one would make IndexOf return −1 and the
    /// slice throw.
    /// </summary>
    public override IReadOnlyList<string> Ids =>
        [.. _files.Keys.Select(k => k[..k.IndexOf('/')]).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];

    public override bool Has(string id, params string[] path) => _files.ContainsKey(Key(id, path));

    public override bool HasFolder(string id, params string[] folder)
    {
        // The trailing slash keeps "doc" from matching "docs/…".
        var within = Key(id, folder) + "/";
        return _files.Keys.Any(k => k.StartsWith(within, StringComparison.Ordinal));
    }

    public override string Read(string id, params string[] path) =>
        _files.TryGetValue(Key(id, path), out var text) ? text : throw new FileNotFoundException($"The template {id} has no {string.Join('/', path)}.");

    public override IReadOnlyList<string> Names(string id, string ending, params string[] folder)
    {
        // Directories are never stored, so a folder is what its files say it is.
        var within = Key(id, folder) + "/";
        // Only files that lie directly in the folder count, so a remaining '/' in the name rules
        // it out.
        return [.. _files.Keys.Where(k => k.StartsWith(within, StringComparison.Ordinal) && k.EndsWith(ending, StringComparison.Ordinal) && !k[within.Length..].Contains('/')).Select(k => k[within.Length..]).Order(StringComparer.Ordinal)];
    }
}
