/*
 * Replaces NULL client values in the projects table with an empty string and leaves the schema
 * itself unchanged. Up runs one raw SQL statement and Down runs none, so rolling back keeps the
 * empty strings. BuildTargetModel describes every entity, column, key, index and relationship as
 * EF sees them after this step. Each entity is first declared through its properties, key, indexes
 * and table, and later blocks revisit the same entities to add foreign keys and navigations.
 * Columns use snake_case names, Guid keys are stored as TEXT, and timestamps are stored as
 * INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <summary>
    /// Ties the step to SollanexDbContext. The migration id sets the order in which migrations run,
    /// and EF records it in its history table once the step has been applied.
    /// </summary>
    [DbContext(typeof(SollanexDbContext))]
    [Migration("20261003140337_StudyClients")]
    public class StudyClients : Migration
    {
        /// <summary>
        /// Only rewrites data. It matches rows whose client is NULL and changes neither the column
        /// type nor its nullability, which the target model below still leaves optional. A row with
        /// client NULL becomes '', and a row that already holds a name is not matched by the WHERE
        /// clause.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The IS NULL test is needed because a comparison such as client = NULL is never true
            // in SQL. A second run finds no rows to change unless new NULLs were written in
            // between.
            migrationBuilder.Sql(@"UPDATE projects SET client = '' WHERE client IS NULL;");

        }

        /// <summary>
        /// Issues no SQL. Rows changed by Up keep the empty string, since nothing records which of
        /// them were NULL before.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Names entities by string rather than by CLR type, so this model does not depend on the
        /// current domain classes. Later blocks for the same entity name add to what earlier blocks
        /// declared, which is why relationships and navigations can come after all the properties.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The annotation records the EF tooling that produced this model; it is metadata and
            // adds no SQL.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("Sollanex.Core.Domain.AssistMessage", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key lets EF generate the key when the entity
                    // is added, and the value is stored as TEXT.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<Guid>("AssistId")
                        .HasColumnType("TEXT")
                        .HasColumnName("assist_id");

                    b.Property<long>("At")
                        .HasColumnType("INTEGER")
                        .HasColumnName("at");

                    // Required with a limit of 200 characters, so the column is NOT NULL.
                    // Highlights below is the only nullable column on this entity.
                    b.Property<string>("Author")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("author");

                    b.Property<int?>("Highlights")
                        .HasColumnType("INTEGER")
                        .HasColumnName("highlights");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("role");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("text");

                    b.HasKey("Id")
                        .HasName("pk_assist_messages");

                    // Composite index on (assist_id, at). It serves lookups of one assist's
                    // messages ordered by at, and because assist_id leads, it also covers
                    // filtering by assist alone.
                    b.HasIndex("AssistId", "At")
                        .HasDatabaseName("ix_assist_messages_assist_id_at");

                    // Passing a null schema keeps the table in the provider's default schema.
                    b.ToTable("assist_messages", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.AuditEvent", b =>
                {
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

                    // ProjectId is nullable and no relationship to projects is declared for it
                    // below. Audit rows are therefore not reached by the cascades that remove a
                    // project's versions and assists.
                    b.Property<Guid?>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.HasKey("Id")
                        .HasName("pk_audit_events");

                    // Ordered by project first, so one project's events can be read in at order
                    // through this index.
                    b.HasIndex("ProjectId", "At")
                        .HasDatabaseName("ix_audit_events_project_id_at");

                    b.ToTable("audit_events", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // No IsRequired, so in this model client stays nullable even after Up fills
                    // existing NULLs with ''. Code reading it still has to allow for null in rows
                    // written afterwards.
                    b.Property<string>("Client")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("client");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<long?>("DeletedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("deleted_at");

                    b.Property<string>("DeletedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("deleted_by");

                    // PrimitiveCollection maps a collection of strings to a single TEXT column,
                    // which EF Core serialises as JSON. Products below is mapped the same way.
                    b.PrimitiveCollection<string>("Locations")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("locations");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<Guid?>("OpenVersionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("open_version_id");

                    b.PrimitiveCollection<string>("Products")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("products");

                    b.Property<string>("Profile")
                        .HasColumnType("TEXT")
                        .HasColumnName("profile");

                    // Required, with a database default of ''. ValueGeneratedOnAdd follows from
                    // that default: on insert, EF can leave the column to the database when the
                    // property still holds its CLR default.
                    b.Property<string>("SearchText")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("search_text");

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

                    // Indexes on deleted_at and updated_at serve queries that filter or sort
                    // projects by those columns.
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

                    // BasedOnId is nullable and no relationship is declared for it, so the
                    // database does not check that it points at an existing version.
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

                    // Revision is a concurrency token. EF adds its original value to the WHERE
                    // clause of each UPDATE and DELETE for the row, and when no row matches,
                    // SaveChanges throws DbUpdateConcurrencyException. Detection across saves only
                    // works if the value changes on every update, and nothing in this model
                    // generates it.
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

                    // Serves listing one project's versions in saved_at order.
                    b.HasIndex("ProjectId", "SavedAt")
                        .HasDatabaseName("ix_report_versions_project_id_saved_at");

                    // Unique index: a project can hold at most one version per (major, minor)
                    // pair. For example, inserting a second 1.2 for the same project fails, while
                    // 1.2 in another project is allowed.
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

                    // Required JSON-serialised string collection, stored like Locations on
                    // projects.
                    b.PrimitiveCollection<string>("Activity")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("activity");

                    b.Property<string>("Draft")
                        .HasColumnType("TEXT")
                        .HasColumnName("draft");

                    // Error and Working carry length limits of 1000 and 300 characters. Draft,
                    // Research, Rounds, SectionText and StepResults are unbounded TEXT.
                    b.Property<string>("Error")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT")
                        .HasColumnName("error");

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

                    b.Property<string>("StepResults")
                        .HasColumnType("TEXT")
                        .HasColumnName("step_results");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.Property<string>("Working")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("working");

                    b.HasKey("Id")
                        .HasName("pk_section_assists");

                    // The index on (project_id, heading_id) is not unique, so the model allows
                    // several assists for the same heading of one project.
                    b.HasIndex("ProjectId", "HeadingId")
                        .HasDatabaseName("ix_section_assists_project_id_heading_id");

                    b.ToTable("section_assists", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.AssistMessage", b =>
                {
                    // Required cascade: deleting a section assist deletes its messages. The null
                    // argument means AssistMessage has no navigation back to its assist, while
                    // Messages is the collection on SectionAssist.
                    b.HasOne("Sollanex.Core.Domain.SectionAssist", null)
                        .WithMany("Messages")
                        .HasForeignKey("AssistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_assist_messages_section_assists_assist_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    // Required cascade from a project to its report versions. A version cannot
                    // exist without a project, and Versions is the collection on Project.
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany("Versions")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_report_versions_projects_project_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    // WithMany() names no collection, so Project exposes no navigation to its
                    // assists. Deleting a project still cascades to them, and from there to their
                    // messages.
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_section_assists_projects_project_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    // Binds the Versions navigation to the relationship declared above. The block
                    // for SectionAssist does the same for Messages.
                    b.Navigation("Versions");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.Navigation("Messages");
                });
#pragma warning restore 612, 618
        }
    }
}
