using System.Linq.Expressions;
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

    // Every DateTimeOffset in the model is stored as a binary-encoded INTEGER, because SQLite can't order
    // DateTimeOffset values stored as text with offsets.
    protected override void ConfigureConventions(ModelConfigurationBuilder conventions)
    {
        conventions.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
        // Nullable DateTimeOffset is a separate property type for conventions and needs its own
        // registration.
        conventions.Properties<DateTimeOffset?>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    // Keeps the search index in the same transaction as the save, so it can't go stale.
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
    {
        // Changes are collected before the base save because a successful save with
        // acceptAllChangesOnSuccess marks every tracked entry Unchanged, and nothing would be left
        // to index.
        var indexChanges = ProjectSearchIndex.PendingChanges(this);
        if (indexChanges.Count == 0)
        {
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
        }

        // A transaction is opened only when none is active. A caller's own transaction is left for
        // the caller to commit or roll back, and the index writes share its fate.
        var own = Database.CurrentTransaction == null ? await Database.BeginTransactionAsync(ct) : null;
        try
        {
            var saved = await base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
            // The index is written after the rows exist, inside the same transaction. If this
            // throws, the owned transaction is disposed without commit, which rolls back the rows
            // too.
            await ProjectSearchIndex.ApplyAsync(this, indexChanges, ct);
            if (own != null)
            {
                await own.CommitAsync(ct);
            }

            return saved;
        }
        finally
        {
            if (own != null)
            {
                await own.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// The synchronous path blocks on the async one so that sync saves also update the search
    /// index.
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
            e.HasIndex(p => p.DeletedAt);
            // Projects are soft-deleted; every query filters out the deleted ones.
            e.HasQueryFilter(p => p.DeletedAt == null);
            e.Property(p => p.SearchText).HasDefaultValue("");
        });
        model.Entity<Project>().HasIndex(p => p.UpdatedAt);
        // Deleting a folder keeps its projects and only clears their FolderId.
        model.Entity<Project>().HasOne<Folder>().WithMany().HasForeignKey(p => p.FolderId).OnDelete(DeleteBehavior.SetNull);

        model.Entity<Connection>(e =>
        {
            // The provider is the key, so there is at most one connection per provider.
            e.HasKey(c => c.Provider);
            e.Property(c => c.Provider).HasMaxLength(20);
            e.Property(c => c.Account).HasMaxLength(300);
            e.Property(c => c.Host).HasMaxLength(200);
        });

        model.Entity<OwnTemplate>(e =>
        {
            e.Ignore(t => t.TemplateId);
            e.Property(t => t.Name).HasMaxLength(200);
            e.Property(t => t.Description).HasMaxLength(1000);
            e.Property(t => t.Source).HasMaxLength(300);
            e.Property(t => t.CreatedBy).HasMaxLength(200);
        });

        model.Entity<Folder>(e =>
        {
            // With NOCASE, the unique index treats "Drafts" and "drafts" as the same name, so
            // inserting the second one fails.
            e.Property(f => f.Name).HasMaxLength(200).UseCollation("NOCASE");
            e.HasIndex(f => f.Name).IsUnique();
            e.Property(f => f.CreatedBy).HasMaxLength(200);
        });

        model.Entity<ChatMessage>(e =>
        {
            e.Property(m => m.Role).HasConversion<string>().HasMaxLength(20);
            e.Property(m => m.Status).HasConversion<string>().HasMaxLength(20);
            e.Property(m => m.Heading).HasMaxLength(300);
            e.Property(m => m.Working).HasMaxLength(300);
            e.Property(m => m.Error).HasMaxLength(1000);
            e.Property(m => m.Author).HasMaxLength(200);
            e.HasIndex(m => new { m.ProjectId, m.At });
            e.HasOne<Project>().WithMany().HasForeignKey(m => m.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<DocumentSigner>(e =>
        {
            // A signer Id need only be unique within its project.
            e.HasKey(s => new { s.ProjectId, s.Id });
            e.Property(s => s.Id).HasMaxLength(40);
            e.Property(s => s.Name).HasMaxLength(200);
            e.Property(s => s.Email).HasMaxLength(254);
            e.HasOne<Project>().WithMany().HasForeignKey(s => s.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<SignatureRequest>(e =>
        {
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
            // AuditEvent has no configured relationship to Project, so its rows stay when a
            // project is deleted.
            e.HasIndex(a => new { a.ProjectId, a.At });
        });
    }
}

public static class SollanexDbContextExtensions
{
    /// <summary>Appends an audit row (save with SaveChangesAsync).</summary>
    public static void Audit(this SollanexDbContext db, string? actor, string action, Guid? projectId, string? detail, DateTimeOffset now) =>
        db.AuditEvents.Add(new AuditEvent
        {
            Actor = actor,
            Action = action,
            ProjectId = projectId,
            Detail = detail,
            At = now
        });
}
