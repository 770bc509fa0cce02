namespace Sollanex.Core.Domain;

/// <summary>How long a deleted project stays in Recently deleted.</summary>
public static class StudyRetention
{
    /// <summary>
    /// Purge time is measured from DeletedAt. A project deleted at noon on day 0 is purged at noon
    /// on day 30.
    /// </summary>
    public static readonly TimeSpan RecentlyDeletedFor = TimeSpan.FromDays(30);

    public static DateTimeOffset PurgeAt(DateTimeOffset deletedAt) =>
        deletedAt + RecentlyDeletedFor;
}
