/*
 * Adds three columns, part, scope and whole, to the section_assists table and records the full
 * entity model the database matches once that change is in. Up adds the columns and Down drops the
 * same three. BuildTargetModel rebuilds the model in three passes. The first pass declares every
 * entity's columns, keys, indexes and table. The second adds each foreign key between them, and
 * the third adds the collection navigations those keys back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Sollanex.Core.Data;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <summary>
    /// Binds this migration to SollanexDbContext, so migration tooling applies it only to that
    /// context's database. The Migration attribute's identifier fixes the order in which migrations
    /// run, and it must stay unique among the context's migrations.
    /// </summary>
    [DbContext(typeof(SollanexDbContext))]
    [Migration("20261004192656_WholeHeadings")]
    public class WholeHeadings : Migration
    {
        /// <summary>
        /// Only section_assists changes. Existing rows keep their data and receive whatever value
        /// each AddColumn call gives them. The other tables in BuildTargetModel are restated there,
        /// not altered by this method.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // part is nullable with no default, so every row that existed before this migration
            // reads null here until the application writes a value. The limit of 80 matches the
            // Part property in the target model and the limit on heading_id.
            migrationBuilder.AddColumn<string>(
                name: "part",
                table: "section_assists",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            // Built like part: rows that already exist read null, and new rows may leave it null
            // because nothing requires a value. Keeping maxLength at 80 keeps this column in step
            // with the Scope property below, so a later model comparison finds nothing to change.
            migrationBuilder.AddColumn<string>(
                name: "scope",
                table: "section_assists",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            // whole is not nullable, so the database needs a value for every existing row, and
            // defaultValue false supplies it. A row written before this migration therefore reads
            // back as whole = false, stored in the INTEGER column. The target model declares no
            // default for Whole, so EF writes the entity's own value on each insert, and this
            // default only fills the rows already present.
            migrationBuilder.AddColumn<bool>(
                name: "whole",
                table: "section_assists",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Reverses Up by dropping the same three columns, so anything stored in part, scope or
        /// whole is lost. Rolling back and then applying this migration again leaves every row with
        /// null part and scope and with whole set to false.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No index, key or foreign key in the model refers to part, scope or whole, so each of
            // the three columns can be dropped on its own and the order of these calls does not
            // matter.
            migrationBuilder.DropColumn(
                name: "part",
                table: "section_assists");

            migrationBuilder.DropColumn(
                name: "scope",
                table: "section_assists");

            migrationBuilder.DropColumn(
                name: "whole",
                table: "section_assists");
        }

        /// <summary>
        /// Describes every entity, column, index and relationship as the database stands once Up
        /// has run. Entity types are named by string, so this description does not depend on the
        /// current domain classes. It lists every table, not only section_assists, because it is a
        /// full picture of the model rather than a list of changes.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Each property maps to a snake_case column. Guid values are stored as TEXT, and the
            // long At value as INTEGER. ValueGeneratedOnAdd on Id lets EF supply the key when a
            // new message is added. That is why callers creating a message need not assign it.
            modelBuilder.Entity("Sollanex.Core.Domain.AssistMessage", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<System.Guid>("AssistId")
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

                    // The only optional value in this table, so a message can record no highlights
                    // count at all, which is distinct from a count of zero.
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

                    // Not unique, so two messages of one assist may share the same at value.
                    // Because assist_id comes first, a query that filters on one assist and orders
                    // or ranges on at can use this index.
                    b.HasIndex("AssistId", "At")
                        .HasDatabaseName("ix_assist_messages_assist_id_at");

                    // Passing a null schema places the table in the database's default schema. The
                    // same form is used for every table in this model.
                    b.ToTable("assist_messages", (string)null);
                });

            // Blocks is required text with no length limit. By is capped at 200 characters and
            // Note at 300, and both must be present on every version row.
            modelBuilder.Entity("Sollanex.Core.Domain.AssistVersion", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<System.Guid>("AssistId")
                        .HasColumnType("TEXT")
                        .HasColumnName("assist_id");

                    b.Property<long>("At")
                        .HasColumnType("INTEGER")
                        .HasColumnName("at");

                    b.Property<string>("Blocks")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("blocks");

                    b.Property<string>("By")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("by");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("note");

                    b.Property<int>("Number")
                        .HasColumnType("INTEGER")
                        .HasColumnName("number");

                    b.HasKey("Id")
                        .HasName("pk_assist_versions");

                    // Unique, so one assist can hold each Number only once. Inserting number 3
                    // twice for the same assist_id fails in the database, while two different
                    // assists can each have their own number 3.
                    b.HasIndex("AssistId", "Number")
                        .IsUnique()
                        .HasDatabaseName("ix_assist_versions_assist_id_number");

                    b.ToTable("assist_versions", (string)null);
                });

            // ProjectId is nullable, and no relationship for this entity appears anywhere in the
            // model. An event may therefore name no project, and deleting a project does not
            // cascade to its audit rows.
            modelBuilder.Entity("Sollanex.Core.Domain.AuditEvent", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    // Detail is the only optional text here and has no length limit. Action, actor
                    // and at are always required.
                    b.Property<string>("Detail")
                        .HasColumnType("TEXT")
                        .HasColumnName("detail");

                    b.Property<System.Guid?>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.HasKey("Id")
                        .HasName("pk_audit_events");

                    // Lets per-project lookups ordered or ranged by at use the index, since
                    // project_id leads.
                    b.HasIndex("ProjectId", "At")
                        .HasDatabaseName("ix_audit_events_project_id_at");

                    b.ToTable("audit_events", (string)null);
                });

            // Cities is a primitive collection, so the whole list is stored in one TEXT column
            // instead of a child table. The column is required, so an answer with no cities needs
            // an empty list rather than null.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefAnswer", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.PrimitiveCollection<string>("Cities")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("cities");

                    b.Property<System.Guid>("EntryId")
                        .HasColumnType("TEXT")
                        .HasColumnName("entry_id");

                    b.Property<string>("QuestionId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("question_id");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("text");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.Property<string>("UpdatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_by");

                    b.HasKey("Id")
                        .HasName("pk_brief_answers");

                    // Unique, so an entry holds at most one answer per question id. Changing an
                    // answer therefore has to update the existing row. Inserting a second row for
                    // the same entry_id and question_id is rejected.
                    b.HasIndex("EntryId", "QuestionId")
                        .IsUnique()
                        .HasDatabaseName("ix_brief_answers_entry_id_question_id");

                    b.ToTable("brief_answers", (string)null);
                });

            // Sha256 is capped at 64 characters, the length of a SHA-256 digest written in
            // hexadecimal. Size is a long, so byte counts above the int range fit.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefAttachment", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<long>("AddedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("added_at");

                    b.Property<string>("AddedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("added_by");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<System.Guid>("EntryId")
                        .HasColumnType("TEXT")
                        .HasColumnName("entry_id");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT")
                        .HasColumnName("file_name");

                    b.Property<string>("QuestionId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("question_id");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("sha256");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size");

                    b.HasKey("Id")
                        .HasName("pk_brief_attachments");

                    // Same columns as the brief_answers index but not unique, so one question of
                    // an entry can carry many attachments.
                    b.HasIndex("EntryId", "QuestionId")
                        .HasDatabaseName("ix_brief_attachments_entry_id_question_id");

                    b.ToTable("brief_attachments", (string)null);
                });

            // The index on project_id and section_id is not unique, so one section of a project
            // can hold several named entries.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefEntry", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<string>("SectionId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("section_id");

                    b.HasKey("Id")
                        .HasName("pk_brief_entries");

                    b.HasIndex("ProjectId", "SectionId")
                        .HasDatabaseName("ix_brief_entries_project_id_section_id");

                    b.ToTable("brief_entries", (string)null);
                });

            // Kind is a required string of at most 20 characters. This model does not restrict
            // which values it may take, so any check on them lies with the application.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefInformation", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("text");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.HasKey("Id")
                        .HasName("pk_brief_information");

                    b.HasIndex("ProjectId", "CreatedAt")
                        .HasDatabaseName("ix_brief_information_project_id_created_at");

                    b.ToTable("brief_information", (string)null);
                });

            // Stores the same file details as BriefAttachment. Here the owner is a
            // BriefInformation row, linked through information_id, instead of an entry and
            // question.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefInformationFile", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<long>("AddedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("added_at");

                    b.Property<string>("AddedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("added_by");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT")
                        .HasColumnName("file_name");

                    b.Property<System.Guid>("InformationId")
                        .HasColumnType("TEXT")
                        .HasColumnName("information_id");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("sha256");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size");

                    b.HasKey("Id")
                        .HasName("pk_brief_information_files");

                    // Index on the foreign key alone. It serves loading one information row's
                    // files and finding the rows the cascade from brief_information removes.
                    b.HasIndex("InformationId")
                        .HasDatabaseName("ix_brief_information_files_information_id");

                    b.ToTable("brief_information_files", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Client")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("client");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    // DeletedAt and DeletedBy are both nullable, so a row with null deleted_at
                    // carries no deletion record. The index on deleted_at below lets queries
                    // filter on this column without scanning every project.
                    b.Property<long?>("DeletedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("deleted_at");

                    b.Property<string>("DeletedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("deleted_by");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    // No foreign key is configured for this Guid, so the database does not check
                    // that it names an existing report version. It may also be null.
                    b.Property<System.Guid?>("OpenVersionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("open_version_id");

                    b.Property<string>("Profile")
                        .HasColumnType("TEXT")
                        .HasColumnName("profile");

                    // Required, but backed by a database default and marked ValueGeneratedOnAdd.
                    // On insert, if the entity's SearchText is still null, EF leaves the column
                    // out and the database default applies. Any other value is written as given.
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

                    // Indexes updated_at on its own, so lists of projects ordered by last update
                    // can use it across all projects.
                    b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_projects_updated_at");

                    b.ToTable("projects", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // BasedOnId is optional, and no relationship is configured for it, so the
                    // database does not tie it to another report version.
                    b.Property<System.Guid?>("BasedOnId")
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

                    // The draft_* columns are all nullable and kept apart from sfdt, saved_at and
                    // saved_by. A version can therefore hold draft content next to its saved
                    // content, each with its own time and author.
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

                    // Major and Minor are plain integers. The unique index further down is what
                    // makes each pair distinct within a project.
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

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    // Concurrency token: EF puts the revision value it loaded into the WHERE
                    // clause of each UPDATE and DELETE for this row. If another writer has changed
                    // revision since, no row matches and SaveChanges throws
                    // DbUpdateConcurrencyException. Nothing here generates the value, so the check
                    // only catches a concurrent write when the application changes revision on
                    // each save.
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

                    // Not unique, so two versions of one project may share a saved_at value. It
                    // supports per-project listing in save order.
                    b.HasIndex("ProjectId", "SavedAt")
                        .HasDatabaseName("ix_report_versions_project_id_saved_at");

                    // Unique per project: project A can have version 1.2 once, and project B can
                    // have its own 1.2. A second 1.2 in project A is rejected by the database.
                    b.HasIndex("ProjectId", "Major", "Minor")
                        .IsUnique()
                        .HasDatabaseName("ix_report_versions_project_id_major_minor");

                    b.ToTable("report_versions", (string)null);
                });

            // HeadingId is required. Status is capped at 20 characters, Error at 1000 and Working
            // at 300. Draft, Edits, Research, Rounds, SectionBlocks, SectionText and StepResults
            // are unbounded optional text.
            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // Activity is a primitive collection held in one required TEXT column. An
                    // assist with no activity therefore needs an empty list, not null.
                    b.PrimitiveCollection<string>("Activity")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("activity");

                    b.Property<string>("Draft")
                        .HasColumnType("TEXT")
                        .HasColumnName("draft");

                    b.Property<string>("Edits")
                        .HasColumnType("TEXT")
                        .HasColumnName("edits");

                    b.Property<string>("Error")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT")
                        .HasColumnName("error");

                    b.Property<string>("HeadingId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("heading_id");

                    // Part and Scope here, and Whole below, are the three properties Up adds.
                    // Their nullability and lengths match the AddColumn calls, which keeps this
                    // model and the real table in step.
                    b.Property<string>("Part")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("part");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<string>("Research")
                        .HasColumnType("TEXT")
                        .HasColumnName("research");

                    b.Property<string>("Rounds")
                        .HasColumnType("TEXT")
                        .HasColumnName("rounds");

                    b.Property<string>("Scope")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("scope");

                    b.Property<string>("SectionBlocks")
                        .HasColumnType("TEXT")
                        .HasColumnName("section_blocks");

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

                    // Maps bool to an INTEGER column, as Up does. The property has no default
                    // configured, so EF always writes the entity's value on insert.
                    b.Property<bool>("Whole")
                        .HasColumnType("INTEGER")
                        .HasColumnName("whole");

                    b.Property<string>("Working")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("working");

                    b.HasKey("Id")
                        .HasName("pk_section_assists");

                    // Not unique, so one heading of a project can have several assist rows. A
                    // query for the assists of a given project and heading can still use the
                    // index.
                    b.HasIndex("ProjectId", "HeadingId")
                        .HasDatabaseName("ix_section_assists_project_id_heading_id");

                    b.ToTable("section_assists", (string)null);
                });

            // Key is unique within a project through the index below. HeadingId and Topic are
            // required short strings that are not indexed.
            modelBuilder.Entity("Sollanex.Core.Domain.StudyFact", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<long>("At")
                        .HasColumnType("INTEGER")
                        .HasColumnName("at");

                    // Evidence is optional and capped at 600 characters. Statement is required and
                    // has no length limit.
                    b.Property<string>("Evidence")
                        .HasMaxLength(600)
                        .HasColumnType("TEXT")
                        .HasColumnName("evidence");

                    b.Property<string>("HeadingId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("heading_id");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<System.Guid>("SourceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_id");

                    b.Property<string>("Statement")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("statement");

                    b.Property<string>("Topic")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("TEXT")
                        .HasColumnName("topic");

                    b.HasKey("Id")
                        .HasName("pk_study_facts");

                    // Indexes the source_id foreign key. This supports finding a source's facts
                    // and the cascade delete from study_sources.
                    b.HasIndex("SourceId")
                        .HasDatabaseName("ix_study_facts_source_id");

                    // Unique, so a project holds at most one fact per key. A second insert with
                    // the same project_id and key fails rather than adding a duplicate.
                    b.HasIndex("ProjectId", "Key")
                        .IsUnique()
                        .HasDatabaseName("ix_study_facts_project_id_key");

                    b.ToTable("study_facts", (string)null);
                });

            // Each row stores required arguments and output text under a server name and a tool
            // name. Output has no length limit, while Hash is capped at 64 characters.
            modelBuilder.Entity("Sollanex.Core.Domain.StudyLookup", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Arguments")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("arguments");

                    b.Property<long>("At")
                        .HasColumnType("INTEGER")
                        .HasColumnName("at");

                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("hash");

                    b.Property<string>("HeadingId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("heading_id");

                    b.Property<string>("Output")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("output");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<string>("Server")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("server");

                    b.Property<string>("Tool")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT")
                        .HasColumnName("tool");

                    b.HasKey("Id")
                        .HasName("pk_study_lookups");

                    // At most one row per project, server, tool and hash. Writing a second lookup
                    // with the same four values fails in the database, so the existing row has to
                    // be found or updated instead.
                    b.HasIndex("ProjectId", "Server", "Tool", "Hash")
                        .IsUnique()
                        .HasDatabaseName("ix_study_lookups_project_id_server_tool_hash");

                    b.ToTable("study_lookups", (string)null);
                });

            // Key can be up to 400 characters and is unique within a project through the index
            // below. Link is optional and capped at 2000.
            modelBuilder.Entity("Sollanex.Core.Domain.StudySource", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<long>("At")
                        .HasColumnType("INTEGER")
                        .HasColumnName("at");

                    b.Property<string>("HeadingId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("heading_id");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<string>("Link")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("link");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.HasKey("Id")
                        .HasName("pk_study_sources");

                    b.HasIndex("ProjectId", "Key")
                        .IsUnique()
                        .HasDatabaseName("ix_study_sources_project_id_key");

                    b.ToTable("study_sources", (string)null);
                });

            // Second pass: foreign keys. Passing null as the navigation name means a message has
            // no reference back to its assist. WithMany("Messages") names the collection on
            // SectionAssist. Cascade deletes an assist's messages with it. IsRequired keeps
            // assist_id non-null, so every message must belong to an assist.
            modelBuilder.Entity("Sollanex.Core.Domain.AssistMessage", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.SectionAssist", null)
                        .WithMany("Messages")
                        .HasForeignKey("AssistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_assist_messages_section_assists_assist_id");
                });

            // Same shape as messages: each version must belong to an assist, and deleting the
            // assist removes its versions.
            modelBuilder.Entity("Sollanex.Core.Domain.AssistVersion", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.SectionAssist", null)
                        .WithMany("Versions")
                        .HasForeignKey("AssistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_assist_versions_section_assists_assist_id");
                });

            // Answers must belong to an entry and are removed with it, reached from BriefEntry
            // through its Answers collection.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefAnswer", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.BriefEntry", null)
                        .WithMany("Answers")
                        .HasForeignKey("EntryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_brief_answers_brief_entries_entry_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.BriefAttachment", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.BriefEntry", null)
                        .WithMany("Attachments")
                        .HasForeignKey("EntryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_brief_attachments_brief_entries_entry_id");
                });

            // WithMany() names no collection, so Project exposes no list of entries. Deleting a
            // project still removes its entries, and through them their answers and attachments,
            // two levels down.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefEntry", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_brief_entries_projects_project_id");
                });

            // Information rows cascade from their project, and their files cascade from them in
            // turn through the relationship below.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefInformation", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_brief_information_projects_project_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.BriefInformationFile", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.BriefInformation", null)
                        .WithMany("Files")
                        .HasForeignKey("InformationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_brief_information_files_brief_information_information_id");
                });

            // The one relationship here that Project reaches through a collection, named Versions.
            // Deleting a project removes all its report versions.
            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany("Versions")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_report_versions_projects_project_id");
                });

            // Deleting a project removes its section assists, and with them every message and
            // version attached to those assists.
            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_section_assists_projects_project_id");
                });

            // A fact depends on both its project and its source, each with cascade. Deleting a
            // source removes its facts. Deleting a project removes them both directly and through
            // the project's sources.
            modelBuilder.Entity("Sollanex.Core.Domain.StudyFact", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_study_facts_projects_project_id");

                    b.HasOne("Sollanex.Core.Domain.StudySource", null)
                        .WithMany()
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_study_facts_study_sources_source_id");
                });

            // Lookups belong to a project only and are removed when it is deleted.
            modelBuilder.Entity("Sollanex.Core.Domain.StudyLookup", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_study_lookups_projects_project_id");
                });

            // Sources cascade from their project, which in turn removes the facts that point at
            // them.
            modelBuilder.Entity("Sollanex.Core.Domain.StudySource", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_study_sources_projects_project_id");
                });

            // Third pass: registers the collection navigations named by the WithMany calls above,
            // after the relationships that back them are declared.
            modelBuilder.Entity("Sollanex.Core.Domain.BriefEntry", b =>
                {
                    b.Navigation("Answers");

                    b.Navigation("Attachments");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.BriefInformation", b =>
                {
                    b.Navigation("Files");
                });

            // Versions is the only collection on Project in this model. Entries, information,
            // assists and study rows are reached through their project_id values instead.
            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Navigation("Versions");
                });

            // Both collections here are backed by the cascading assist_id keys declared above for
            // messages and versions.
            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.Navigation("Messages");

                    b.Navigation("Versions");
                });
#pragma warning restore 612, 618
        }
    }
}
