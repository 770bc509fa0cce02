/*
 * Maps the domain entities onto a SQLite database through Entity Framework Core and keeps a
 * project search index in step with saves. Conventions store every DateTimeOffset column as an
 * integer. The model builder sets column lengths, indexes, uniqueness rules and soft deletion,
 * plus cascade paths, so a hard delete of a project removes its chat, signing, version, assist,
 * study and brief rows. Both save overloads shown route through SaveChangesAsync, which gathers
 * pending index changes before writing and then applies them in the same transaction. The
 * extension class adds a version-number query and an audit helper whose row is written by the next
 * save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Sollanex.Core.Domain;
using Sollanex.Core.Search;

namespace Sollanex.Core.Data;

public sealed class SollanexDbContext : DbContext
{
    public SollanexDbContext(DbContextOptions<SollanexDbContext> options) : base(options) { }

    public DbSet<Project> Projects => Set<Project>();
    public DbSet<Folder> Folders => Set<Folder>();
    public DbSet<OwnTemplate> OwnTemplates => Set<OwnTemplate>();
    public DbSet<Connection> Connections => Set<Connection>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<ChatMessage> ChatMessages => Set<ChatMessage>();
    public DbSet<DocumentSigner> DocumentSigners => Set<DocumentSigner>();
    public DbSet<SignatureRequest> SignatureRequests => Set<SignatureRequest>();
    public DbSet<ReportVersion> ReportVersions => Set<ReportVersion>();
    public DbSet<SectionAssist> SectionAssists => Set<SectionAssist>();
    public DbSet<AssistMessage> AssistMessages => Set<AssistMessage>();
    public DbSet<AssistVersion> AssistVersions => Set<AssistVersion>();
    public DbSet<StudyHeading> StudyHeadings => Set<StudyHeading>();
    public DbSet<StudyFact> StudyFacts => Set<StudyFact>();
    public DbSet<StudySource> StudySources => Set<StudySource>();
    public DbSet<StudyLookup> StudyLookups => Set<StudyLookup>();
    public DbSet<BriefEntry> BriefEntries => Set<BriefEntry>();
    public DbSet<BriefAnswer> BriefAnswers => Set<BriefAnswer>();
    public DbSet<BriefAttachment> BriefAttachments => Set<BriefAttachment>();
    public DbSet<BriefInformation> BriefInformation => Set<BriefInformation>();
    public DbSet<BriefInformationFile> BriefInformationFiles => Set<BriefInformationFile>();

    // Every DateTimeOffset in the model is stored as a binary-encoded INTEGER, because SQLite can't order
    // DateTimeOffset values stored as text with offsets.
    protected override void ConfigureConventions(ModelConfigurationBuilder conventions)
    {
        // With this converter the column holds a long, so ordering and range comparisons can run
        // in SQL instead of on text.
        conventions.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
        // The nullable form gets its own line so optional timestamps use the same encoding and
        // compare consistently with required ones.
        conventions.Properties<DateTimeOffset?>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    // Keeps the search index in the same transaction as the save, so it can't go stale.
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
    {
        // Pending changes are gathered before the base save because, with
        // acceptAllChangesOnSuccess true, a successful save marks tracked entries Unchanged, and
        // their added, modified and deleted states would no longer be visible.
        var indexChanges = ProjectSearchIndex.PendingChanges(this);
        if (indexChanges.Count == 0)
        {
            // With nothing for the index, the save runs as plain EF Core without opening a
            // transaction.
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
        }

        // A transaction is opened only when the caller has none. If one is already active, own
        // stays null and the caller's transaction decides commit or rollback, so the index rows
        // land or vanish with the caller's other work.
        var own = Database.CurrentTransaction == null ? await Database.BeginTransactionAsync(ct) : null;
        try
        {
            var saved = await base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
            // The index is written after the base save, so the saved rows are already present
            // inside the same transaction when it runs.
            await ProjectSearchIndex.ApplyAsync(this, indexChanges, ct);
            if (own != null)
            {
                // The commit happens only after both writes succeed; an exception from either
                // skips it.
                await own.CommitAsync(ct);
            }

            return saved;
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back, so a failed index update also
            // undoes the entity save. When the caller owns the transaction, nothing is disposed
            // here.
            if (own != null)
            {
                await own.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// The synchronous overload blocks on the async one, so synchronous callers get the same index
    /// handling and transaction rules.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess) =>
        SaveChangesAsync(acceptAllChangesOnSuccess).GetAwaiter().GetResult();

    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<Project>(e =>
        {
            e.Property(p => p.Name).HasMaxLength(200);
            e.Property(p => p.Client).HasMaxLength(200);
            e.Property(p => p.TemplateId).HasMaxLength(80);
            e.Property(p => p.DeletedBy).HasMaxLength(200);
            // This index backs the filter below, which adds a DeletedAt test to every Project
            // query; reading deleted projects needs IgnoreQueryFilters.
            e.HasIndex(p => p.DeletedAt);
            // Projects are soft-deleted; every query filters out the deleted ones.
            e.HasQueryFilter(p => p.DeletedAt == null);
            // Rows inserted without SearchText get an empty string rather than null.
            e.Property(p => p.SearchText).HasDefaultValue("");
        });
        // This is configured outside the block but applies to the same entity, indexing UpdatedAt
        // for queries that sort or filter by it.
        model.Entity<Project>().HasIndex(p => p.UpdatedAt);
        // Project has no navigation to Folder. Deleting a folder sets FolderId to null on its
        // projects instead of deleting them.
        model.Entity<Project>().HasOne<Folder>().WithMany().HasForeignKey(p => p.FolderId).OnDelete(DeleteBehavior.SetNull);

        model.Entity<Connection>(e =>
        {
            // Provider is the primary key, so there is at most one connection per provider, and
            // adding a second for the same provider fails on save.
            e.HasKey(c => c.Provider);
            e.Property(c => c.Provider).HasMaxLength(20);
            e.Property(c => c.Account).HasMaxLength(300);
            e.Property(c => c.Host).HasMaxLength(200);
        });

        model.Entity<OwnTemplate>(e =>
        {
            // TemplateId is left out of the mapping, so it has no column and is never persisted or
            // usable in SQL.
            e.Ignore(t => t.TemplateId);
            e.Property(t => t.Name).HasMaxLength(200);
            e.Property(t => t.Description).HasMaxLength(1000);
            e.Property(t => t.Source).HasMaxLength(300);
            e.Property(t => t.CreatedBy).HasMaxLength(200);
        });

        model.Entity<Folder>(e =>
        {
            // NOCASE collation plus the unique index below make names that differ only in ASCII
            // letter case, such as "Reports" and "reports", duplicates, so the second insert
            // fails.
            e.Property(f => f.Name).HasMaxLength(200).UseCollation("NOCASE");
            e.HasIndex(f => f.Name).IsUnique();
            e.Property(f => f.CreatedBy).HasMaxLength(200);
        });

        model.Entity<ChatMessage>(e =>
        {
            // Enum values are stored by name, so renaming a member leaves existing rows holding
            // the old text.
            e.Property(m => m.Role).HasConversion<string>().HasMaxLength(20);
            e.Property(m => m.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(m => m.Heading).HasMaxLength(300);
            e.Property(m => m.Working).HasMaxLength(300);
            e.Property(m => m.Error).HasMaxLength(1000);
            e.Property(m => m.Author).HasMaxLength(200);
            // The composite index matches listing one project's messages in time order.
            e.HasIndex(m => new { m.ProjectId, m.At });
            e.HasOne<Project>().WithMany().HasForeignKey(m => m.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<DocumentSigner>(e =>
        {
            // The key pairs ProjectId with Id, so a signer Id only has to be unique within its
            // project; the same Id may appear under two projects.
            e.HasKey(s => new { s.ProjectId, s.Id });
            e.Property(s => s.Id).HasMaxLength(40);
            e.Property(s => s.Name).HasMaxLength(200);
            e.Property(s => s.Email).HasMaxLength(254);
            e.HasOne<Project>().WithMany().HasForeignKey(s => s.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<SignatureRequest>(e =>
        {
            // Status is stored as its enum name, and the filtered unique index further down
            // depends on that, because its SQL filter compares the status column against the
            // literal text Sent and Completed.
            e.Property(r => r.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(r => r.RemoteId).HasMaxLength(100);
            e.Property(r => r.Title).HasMaxLength(200);
            e.Property(r => r.SentBy).HasMaxLength(200);
            e.Property(r => r.LastError).HasMaxLength(1000);
            e.HasIndex(r => new { r.ProjectId, r.CreatedAt });
            e.HasIndex(r => r.Status);
            // At most one Sent or Completed request per project.
            e.HasIndex(r => r.ProjectId).IsUnique().HasFilter("status IN ('Sent', 'Completed')");
            e.HasOne<Project>().WithMany().HasForeignKey(r => r.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<AuditEvent>(e =>
        {
            e.Property(a => a.Actor).HasMaxLength(200);
            e.Property(a => a.Action).HasMaxLength(100);
            // The Audit helper accepts a null project id, so events not tied to a project share
            // this table.
            e.HasIndex(a => new { a.ProjectId, a.At });
        });

        // The shapes below follow the migrations' stored models.
        model.Entity<ReportVersion>(e =>
        {
            e.Property(v => v.Name).HasMaxLength(120);
            e.Property(v => v.Notes).HasMaxLength(2000);
            e.Property(v => v.CreatedBy).HasMaxLength(200);
            e.Property(v => v.SavedBy).HasMaxLength(200);
            e.Property(v => v.DraftUpdatedBy).HasMaxLength(200);
            // A draft saved on a stale revision fails instead of overwriting a newer one.
            e.Property(v => v.Revision).IsConcurrencyToken();
            // Because of the Revision token, EF Core puts the original Revision into each UPDATE's
            // WHERE clause; if another save changed it, no row matches and the save throws
            // DbUpdateConcurrencyException.
            e.HasIndex(v => new { v.ProjectId, v.SavedAt });
            // Version numbers are unique per project, so saving a second 1.2 for the same project
            // fails.
            e.HasIndex(v => new { v.ProjectId, v.Major, v.Minor }).IsUnique();
            e.HasOne<Project>().WithMany().HasForeignKey(v => v.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<SectionAssist>(e =>
        {
            e.Property(a => a.HeadingId).HasMaxLength(80);
            e.Property(a => a.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(a => a.Part).HasMaxLength(80);
            e.Property(a => a.Scope).HasMaxLength(80);
            e.Property(a => a.Working).HasMaxLength(300);
            e.Property(a => a.Error).HasMaxLength(1000);
            e.Property(a => a.StartedBy).HasMaxLength(200);
            // This index is not unique, so one heading may have several assists.
            e.HasIndex(a => new { a.ProjectId, a.HeadingId });
            e.HasOne<Project>().WithMany().HasForeignKey(a => a.ProjectId).OnDelete(DeleteBehavior.Cascade);
            // Deleting an assist removes its messages and its versions.
            e.HasMany(a => a.Messages).WithOne().HasForeignKey(m => m.AssistId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(a => a.Versions).WithOne().HasForeignKey(v => v.AssistId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<AssistMessage>(e =>
        {
            e.Property(m => m.Role).HasConversion<string>().HasMaxLength(20);
            e.Property(m => m.Author).HasMaxLength(200);
            e.HasIndex(m => new { m.AssistId, m.At });
        });

        model.Entity<AssistVersion>(e =>
        {
            e.Property(v => v.Note).HasMaxLength(300);
            e.Property(v => v.By).HasMaxLength(200);
            // Version numbers only need to be unique within one assist, so two assists can each
            // have a version 1.
            e.HasIndex(v => new { v.AssistId, v.Number }).IsUnique();
        });

        model.Entity<StudyHeading>(e =>
        {
            e.Property(h => h.HeadingId).HasMaxLength(80);
            e.Property(h => h.ParentId).HasMaxLength(80);
            e.Property(h => h.Title).HasMaxLength(300);
            e.HasIndex(h => new { h.ProjectId, h.HeadingId });
            e.HasOne<Project>().WithMany().HasForeignKey(h => h.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<StudySource>(e =>
        {
            e.Property(s => s.Key).HasMaxLength(400);
            e.Property(s => s.Name).HasMaxLength(300);
            e.Property(s => s.Link).HasMaxLength(2000);
            e.Property(s => s.Kind).HasMaxLength(20);
            e.Property(s => s.HeadingId).HasMaxLength(80);
            // A source key is unique within its project, so recording the same key twice for one
            // project fails at save.
            e.HasIndex(s => new { s.ProjectId, s.Key }).IsUnique();
            e.HasOne<Project>().WithMany().HasForeignKey(s => s.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<StudyFact>(e =>
        {
            e.Property(f => f.Key).HasMaxLength(100);
            e.Property(f => f.Topic).HasMaxLength(60);
            e.Property(f => f.Evidence).HasMaxLength(600);
            e.Property(f => f.HeadingId).HasMaxLength(80);
            e.HasIndex(f => new { f.ProjectId, f.Key }).IsUnique();
            e.HasOne<Project>().WithMany().HasForeignKey(f => f.ProjectId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a source deletes the facts it backs.
            e.HasOne<StudySource>().WithMany().HasForeignKey(f => f.SourceId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<StudyLookup>(e =>
        {
            e.Property(l => l.Server).HasMaxLength(80);
            e.Property(l => l.Tool).HasMaxLength(120);
            e.Property(l => l.Hash).HasMaxLength(64);
            e.Property(l => l.HeadingId).HasMaxLength(80);
            // The four-part unique index allows one stored lookup per project for each combination
            // of server, tool and hash.
            e.HasIndex(l => new { l.ProjectId, l.Server, l.Tool, l.Hash }).IsUnique();
            e.HasOne<Project>().WithMany().HasForeignKey(l => l.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<BriefEntry>(e =>
        {
            e.Property(b => b.SectionId).HasMaxLength(80);
            e.Property(b => b.Name).HasMaxLength(200);
            e.HasIndex(b => new { b.ProjectId, b.SectionId });
            e.HasOne<Project>().WithMany().HasForeignKey(b => b.ProjectId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a brief entry removes its answers and its attachments.
            e.HasMany(b => b.Answers).WithOne().HasForeignKey(a => a.EntryId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(b => b.Attachments).WithOne().HasForeignKey(a => a.EntryId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<BriefAnswer>(e =>
        {
            e.Property(a => a.QuestionId).HasMaxLength(80);
            e.Property(a => a.UpdatedBy).HasMaxLength(200);
            // Each entry holds at most one answer per question. The attachment index below is not
            // unique, so one question can carry several files.
            e.HasIndex(a => new { a.EntryId, a.QuestionId }).IsUnique();
        });

        model.Entity<BriefAttachment>(e =>
        {
            e.Property(a => a.QuestionId).HasMaxLength(80);
            e.Property(a => a.FileName).HasMaxLength(255);
            e.Property(a => a.ContentType).HasMaxLength(200);
            e.Property(a => a.Sha256).HasMaxLength(64);
            e.Property(a => a.AddedBy).HasMaxLength(200);
            e.HasIndex(a => new { a.EntryId, a.QuestionId });
        });

        model.Entity<BriefInformation>(e =>
        {
            e.Property(i => i.Kind).HasConversion<string>().HasMaxLength(20);
            e.Property(i => i.Title).HasMaxLength(200);
            e.Property(i => i.CreatedBy).HasMaxLength(200);
            e.HasIndex(i => new { i.ProjectId, i.CreatedAt });
            // Unlike the other children, this relationship is mapped with navigations on both
            // sides: Project on the information and Information on each file.
            e.HasOne(i => i.Project).WithMany().HasForeignKey(i => i.ProjectId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(i => i.Files).WithOne(f => f.Information).HasForeignKey(f => f.InformationId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<BriefInformationFile>(e =>
        {
            e.Property(f => f.FileName).HasMaxLength(255);
            e.Property(f => f.ContentType).HasMaxLength(200);
            e.Property(f => f.Sha256).HasMaxLength(64);
            e.Property(f => f.AddedBy).HasMaxLength(200);
            e.HasIndex(f => f.InformationId);
        });
    }
}

/// <summary>
/// VersionNumbersAsync projects to an anonymous type in SQL and builds tuples in memory, because C#
/// tuple literals are not allowed in expression trees. The list has no set order and is empty when
/// the project has no versions, and ReportVersions has no query filter, so a soft-deleted project's
/// versions are still returned. Audit only adds the row to the change tracker, so it is written,
/// together with any search index changes, by whichever save follows.
/// </summary>
public static class SollanexDbContextExtensions
{
    /// <summary>The (Major, Minor) numbers of every version of the project.</summary>
    public static async Task<List<(int Major, int Minor)>> VersionNumbersAsync(this SollanexDbContext db, Guid projectId, CancellationToken ct) =>
        (await db.ReportVersions.Where(v => v.ProjectId == projectId).Select(v => new { v.Major, v.Minor }).ToListAsync(ct))
            .Select(v => (v.Major, v.Minor)).ToList();

    /// <summary>Appends an audit row (save with SaveChangesAsync).</summary>
    public static void Audit(this SollanexDbContext db, string actor, string action, Guid? projectId, string? detail, DateTimeOffset now) =>
        db.AuditEvents.Add(new AuditEvent
        {
            Actor = actor,
            Action = action,
            ProjectId = projectId,
            Detail = detail,
            At = now
        });
}
