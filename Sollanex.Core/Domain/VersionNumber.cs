namespace Sollanex.Core.Domain;

/// <summary>Whether a save continues the version (a new minor) or starts a new one (a new major).</summary>
public enum VersionKind
{
    Revision,
    Milestone,
}

/// <summary>
/// The version number, displayed as <c>v[Major].[Minor]</c>: <c>v1.0</c>
/// first, <c>v2.0</c> the next full version, <c>v1.3</c> a minor step on
/// version 1. The current version is the highest number. Pure: the caller
/// supplies the project's existing numbers and the edit's base.
/// </summary>
public static class VersionNumber
{
    /// <summary>The next number: 1.0 when the project has no saved version;
    /// otherwise a <see cref="VersionKind.Milestone"/> opens the next major
    /// (<c>max(major) + 1</c> — a milestone after v2.0 is v3.0) while a
    /// <see cref="VersionKind.Revision"/> steps the minor within the edit's
    /// base major.</summary>
    public static (int Major, int Minor) Next(IReadOnlyCollection<(int Major, int Minor)> existing, int baseMajor, VersionKind kind)
    {
        // The first save is always 1.0 whatever kind or base is passed in, so a first Revision
        // still gives 1.0.
        if (existing.Count == 0) return (1, 0);
        return kind == VersionKind.Milestone
            ? (existing.Max(v => v.Major) + 1, 0)
            : (baseMajor, existing.Where(v => v.Major == baseMajor).Select(v => v.Minor).DefaultIfEmpty(-1).Max() + 1);
    }

    /// <summary>
    /// Display form of a version number — <c>v</c> with the major and minor:
    /// <c>Label(1, 0)</c> is <c>v1.0</c>, <c>Label(1, 3)</c> a minor step on
    /// version 1, <c>Label(2, 0)</c> the second version.
    /// </summary>
    public static string Label(int major, int minor) => $"v{major}.{minor}";
}
