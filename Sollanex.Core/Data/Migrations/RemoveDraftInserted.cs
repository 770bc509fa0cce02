/*
 * An Entity Framework Core migration that removes the draft_inserted column from the
 * section_assists table and, on rollback, puts it back as a non-nullable boolean that defaults to
 * false. Up and Down are inverse schema steps run by the migrations tool. BuildTargetModel records
 * the model shape expected after Up has run: four entity tables, their indexes, and the
 * cascade-delete foreign keys from report_versions and section_assists to projects. The tool
 * compares that shape against the current model when the next migration is generated.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Sollanex.Core.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SollanexDbContext))]
    [Migration("20261002112711_RemoveDraftInserted")]
    public class RemoveDraftInserted : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards whatever it held. A later Down recreates the column but
            // cannot bring back the old values.
            migrationBuilder.DropColumn(
                name: "draft_inserted",
                table: "section_assists");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column comes back as NOT NULL, so rows that already exist need a value. The
            // default of false supplies it, and the boolean is stored as an INTEGER, so after a
            // rollback every existing row reads false regardless of what it held before Up ran.
            migrationBuilder.AddColumn<bool>(
                name: "draft_inserted",
                table: "section_assists",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation only records the tooling version in the snapshot; it makes no change
            // to the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Throughout this model, Guid properties map to TEXT columns and long or int
            // timestamps and counters map to INTEGER columns.
            modelBuilder.Entity("Sollanex.Core.Domain.AuditEvent", b =>
                {
                    // With ValueGeneratedOnAdd on a Guid key, EF Core creates the value on the
                    // client when a new entity's Id is left at its default.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor");

                    b.Property<long>("At")
                        .HasColumnType("INTEGER")
                        .HasColumnName("at");

                    b.Property<string>("Detail")
                        .HasColumnType("TEXT")
                        .HasColumnName("detail");

                    // ProjectId is nullable, and this model declares no relationship for
                    // audit_events. Audit rows therefore have no foreign key to projects and are
                    // not removed by the cascade deletes declared further down.
                    b.Property<Guid?>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.HasKey("Id")
                        .HasName("pk_audit_events");

                    // The index keys on ProjectId first and At second, so it serves queries that
                    // filter by project and then filter or sort by time. A query on At alone
                    // cannot seek on it.
                    b.HasIndex("ProjectId", "At")
                        .HasDatabaseName("ix_audit_events_project_id_at");

                    // Passing a null schema maps the table to the provider's default schema.
                    b.ToTable("audit_events", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Client")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("client");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    // DeletedAt and DeletedBy are both nullable. The index on DeletedAt lets
                    // queries split rows by whether it is set without scanning the whole table.
                    b.Property<long?>("DeletedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("deleted_at");

                    b.Property<string>("DeletedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("deleted_by");

                    // A primitive collection stores a whole list of strings in this one TEXT
                    // column, which EF Core serializes as JSON, rather than in a separate table.
                    b.PrimitiveCollection<string>("Locations")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("locations");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    // OpenVersionId holds a Guid but has no foreign key in this model, so the
                    // database does not check that it points at an existing report_versions row.
                    b.Property<Guid?>("OpenVersionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("open_version_id");

                    b.PrimitiveCollection<string>("Products")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("products");

                    // The database default fills search_text when an insert leaves it unset.
                    // ValueGeneratedOnAdd tells EF Core it may rely on that default instead of
                    // always sending a value.
                    b.Property<string>("SearchText")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("search_text")
                        .HasDefaultValue("");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<string>("TemplateId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("template_id");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.HasKey("Id")
                        .HasName("pk_projects");

                    b.HasIndex("DeletedAt")
                        .HasDatabaseName("ix_projects_deleted_at");

                    b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_projects_updated_at");

                    b.ToTable("projects", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // BasedOnId is another Guid with no declared relationship, so the database
                    // does not enforce any link it implies between versions.
                    b.Property<Guid?>("BasedOnId")
                        .HasColumnType("TEXT")
                        .HasColumnName("based_on_id");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    // DraftSfdt and Sfdt are nullable TEXT columns with no length limit, unlike
                    // most other strings here.
                    b.Property<string>("DraftSfdt")
                        .HasColumnType("TEXT")
                        .HasColumnName("draft_sfdt");

                    b.Property<long?>("DraftUpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("draft_updated_at");

                    b.Property<string>("DraftUpdatedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("draft_updated_by");

                    b.Property<int>("Major")
                        .HasColumnType("INTEGER")
                        .HasColumnName("major");

                    b.Property<int>("Minor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("minor");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("Notes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("notes");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    // As a concurrency token, Revision's original value is added to the WHERE
                    // clause of UPDATE and DELETE statements. For example, if a row was loaded at
                    // revision 3 and another writer has since saved revision 4, the update matches
                    // no row and EF Core throws DbUpdateConcurrencyException. No value generation
                    // is configured, so the application has to change Revision itself for the
                    // check to catch anything.
                    b.Property<int>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER")
                        .HasColumnName("revision");

                    b.Property<long>("SavedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("saved_at");

                    b.Property<string>("SavedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("saved_by");

                    b.Property<string>("Sfdt")
                        .HasColumnType("TEXT")
                        .HasColumnName("sfdt");

                    b.HasKey("Id")
                        .HasName("pk_report_versions");

                    // This non-unique index serves listing a project's versions in order of save
                    // time.
                    b.HasIndex("ProjectId", "SavedAt")
                        .HasDatabaseName("ix_report_versions_project_id_saved_at");

                    // The unique index allows each major and minor pair only once per project. A
                    // second 2.1 in the same project fails at the database, while 2.1 may still
                    // appear in other projects.
                    b.HasIndex("ProjectId", "Major", "Minor")
                        .IsUnique()
                        .HasDatabaseName("ix_report_versions_project_id_major_minor");

                    b.ToTable("report_versions", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // Activity is a required JSON-serialized string list, like Locations and
                    // Products on projects.
                    b.PrimitiveCollection<string>("Activity")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("activity");

                    b.Property<string>("Draft")
                        .HasColumnType("TEXT")
                        .HasColumnName("draft");

                    // In SQLite, a TEXT column does not enforce the configured maximum lengths, so
                    // limits like this one hold only where the application checks them.
                    b.Property<string>("Error")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT")
                        .HasColumnName("error");

                    b.Property<string>("Feedback")
                        .HasColumnType("TEXT")
                        .HasColumnName("feedback");

                    // HeadingId is required. Its index, further down, is not unique, so one
                    // project may hold several section_assists rows for the same heading.
                    b.Property<string>("HeadingId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("heading_id");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<string>("Research")
                        .HasColumnType("TEXT")
                        .HasColumnName("research");

                    b.Property<string>("Rounds")
                        .HasColumnType("TEXT")
                        .HasColumnName("rounds");

                    b.Property<string>("SectionText")
                        .HasColumnType("TEXT")
                        .HasColumnName("section_text");

                    b.Property<long>("StartedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("started_at");

                    b.Property<string>("StartedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("started_by");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.Property<string>("Working")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("working");

                    // Only properties with a ValueGeneratedOnAdd key get client-generated Guids;
                    // the other Guid columns, such as ProjectId, must be set by the caller.
                    b.HasKey("Id")
                        .HasName("pk_section_assists");

                    b.HasIndex("ProjectId", "HeadingId")
                        .HasDatabaseName("ix_section_assists_project_id_heading_id");

                    // This entity is the one Up altered. It lists no draft_inserted property, so
                    // the snapshot matches the table after the column is dropped.
                    b.ToTable("section_assists", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    // Each report version must belong to a project, reached through the
                    // Project.Versions navigation. Deleting a project row deletes its versions
                    // through the cascade.
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany("Versions")
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("fk_report_versions_projects_project_id")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    // Section assists reference their project without any navigation on either
                    // side. The cascade still removes them when their project row is deleted.
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("fk_section_assists_projects_project_id")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Versions is the only navigation property in this model. It is configured separately
            // because the relationship it belongs to is declared from the ReportVersion side.
            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Navigation("Versions");
                });
#pragma warning restore 612, 618
        }
    }
}
