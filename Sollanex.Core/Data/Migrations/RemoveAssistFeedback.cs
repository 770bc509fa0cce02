/*
 * Drops the feedback column from the section_assists table when applied, and adds it back as a
 * nullable TEXT column when rolled back. EF Core's migration runner calls Up going forward and
 * Down going back. The timestamp-prefixed migration id sets where it falls among the other
 * migrations of SollanexDbContext. BuildTargetModel records the full model as it stands after Up
 * has run: five entities, their columns, keys, indexes and the cascade relationships among them.
 * Later migrations are diffed against this snapshot, so it must match the Up step.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Sollanex.Core.Data;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to SollanexDbContext, so tooling applies it
    /// only to that context. The Migration attribute supplies the id that orders it and that is
    /// written to the migrations history table.
    /// </summary>
    [DbContext(typeof(SollanexDbContext))]
    [Migration("20261002115726_RemoveAssistFeedback")]
    public class RemoveAssistFeedback : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored feedback value, so nothing the Down step
            // does can bring that data back.
            migrationBuilder.DropColumn(
                name: "feedback",
                table: "section_assists");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback only restores the column's shape. Because it is nullable, existing rows get
            // null rather than failing a NOT NULL check, and the old feedback text is not
            // recovered.
            migrationBuilder.AddColumn<string>(
                name: "feedback",
                table: "section_assists",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation records which EF Core tooling produced the snapshot and is not part
            // of the database schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Each entity block lists scalar columns in name order, then keys, indexes and table
            // name. Relationships and navigations follow in separate blocks further down.
            modelBuilder.Entity("Sollanex.Core.Domain.AssistMessage", b =>
                {
                    // With ValueGeneratedOnAdd on a Guid key, EF Core creates the id on the client
                    // when the entity is added. The value is stored as TEXT.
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

                    // Composite index with AssistId leading. A query for one assist's messages
                    // ordered by At can be served from it, and it also covers lookups on the
                    // foreign key declared below.
                    b.HasIndex("AssistId", "At")
                        .HasDatabaseName("ix_assist_messages_assist_id_at");

                    // Passing a null schema keeps the table in the database's default schema.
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

                    // ProjectId is nullable and no relationship is declared for AuditEvent in this
                    // model. Audit rows therefore carry no foreign key and are not removed when a
                    // project is deleted.
                    b.Property<Guid?>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.HasKey("Id")
                        .HasName("pk_audit_events");

                    // Same pattern as the message index: filter by ProjectId, order by At.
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

                    // A primitive collection is stored as one TEXT column holding the serialized
                    // list. It is required, so an empty list is stored rather than null.
                    b.PrimitiveCollection<string>("Locations")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("locations");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    // OpenVersionId has no relationship configured, so the database does not check
                    // that it names an existing report version.
                    b.Property<Guid?>("OpenVersionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("open_version_id");

                    b.PrimitiveCollection<string>("Products")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("products");

                    // The database default applies when EF omits the value on insert, which it
                    // does when the property is unset. A new project then gets an empty
                    // search_text instead of failing the required check.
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

                    // Indexing the nullable DeletedAt lets queries that filter on it, for example
                    // rows where it is null, avoid a full table scan.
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

                    // BasedOnId is a nullable Guid with no relationship configured, so a version
                    // may reference no other version or one the database does not validate.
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

                    // The draft timestamp and author are nullable alongside DraftSfdt, so a
                    // version can exist with no draft recorded at all.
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
                    // clause of every UPDATE and DELETE. Suppose a row was loaded at revision 3
                    // and another save has since made it 4. The update then matches 0 rows, and
                    // SaveChanges throws DbUpdateConcurrencyException. The check only detects
                    // writers that actually change Revision.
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

                    // Supports listing a project's versions by save time.
                    b.HasIndex("ProjectId", "SavedAt")
                        .HasDatabaseName("ix_report_versions_project_id_saved_at");

                    // Unique per project: a project cannot hold two versions numbered 1.2, and a
                    // second insert of that pair fails in the database. Different projects may
                    // reuse the same major and minor numbers.
                    b.HasIndex("ProjectId", "Major", "Minor")
                        .IsUnique()
                        .HasDatabaseName("ix_report_versions_project_id_major_minor");

                    b.ToTable("report_versions", (string)null);
                });

            // The feedback column is absent from this entity, which is the state Up produces.
            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // Required primitive collection held in a single TEXT column, like the project
                    // lists.
                    b.PrimitiveCollection<string>("Activity")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("activity");

                    b.Property<string>("Draft")
                        .HasColumnType("TEXT")
                        .HasColumnName("draft");

                    // The length limits here and elsewhere are recorded in the model. Whether the
                    // database enforces them depends on the provider.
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

                    // Not unique, so one project can have several assists for the same heading id.
                    b.HasIndex("ProjectId", "HeadingId")
                        .HasDatabaseName("ix_section_assists_project_id_heading_id");

                    b.ToTable("section_assists", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.AssistMessage", b =>
                {
                    // The dependent side has no navigation (null), while SectionAssist exposes
                    // Messages. Cascade delete removes an assist's messages with it, and
                    // IsRequired means a message cannot exist without a valid AssistId.
                    b.HasOne("Sollanex.Core.Domain.SectionAssist", null)
                        .WithMany("Messages")
                        .HasForeignKey("AssistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_assist_messages_section_assists_assist_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    // Deleting a project cascades to its report versions, which the Project's
                    // Versions collection exposes.
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany("Versions")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_report_versions_projects_project_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    // WithMany() with no name means Project has no navigation to its assists. The
                    // cascade still applies, and deleting a project removes its assists, which in
                    // turn remove their messages.
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_section_assists_projects_project_id");
                });

            // Marks Versions as the navigation backing the ReportVersion relationship above.
            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Navigation("Versions");
                });

            // Marks Messages as the navigation backing the AssistMessage relationship above.
            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.Navigation("Messages");
                });
#pragma warning restore 612, 618
        }
    }
}
