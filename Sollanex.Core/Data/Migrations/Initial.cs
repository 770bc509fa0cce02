using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Sollanex.Core.Search;

namespace Sollanex.Core.Data.Migrations;

/// <summary>
/// The database the kept migrations start from. The chain begins in the middle of the schema's
/// history, so a fresh file gets here the tables it expects in the shape it expects them (report
/// versions with their old columns beside report_documents, the older section_assists and
/// study_facts), the tables it never touches in their final shape, and the search index.
/// </summary>
[DbContext(typeof(SollanexDbContext))]
[Migration("20261001000000_Initial")]
public class Initial : Migration
{
    /// <summary>
    /// The tables are written out as SQL so they land exactly as listed. That includes details the
    /// context relies on: the NOCASE collation under the unique folder name, the '' default on
    /// projects.search_text, and ON DELETE SET NULL from projects to folders. It also includes the
    /// partial unique index that allows one Sent or Completed signature request per project.
    /// audit_events has no foreign key, so its rows outlive a deleted project. Deleting a project
    /// cascades through brief_entries to their answers and attachments, and through
    /// brief_information to its files. The second group carries columns the context no longer maps.
    /// report_versions.content is NOT NULL until DocumentChat drops it. section_assists lacks
    /// step_results, edits and section_blocks until AssistConversation and DocumentChat add them.
    /// study_facts keeps link and source until StudySources replaces them with study_sources.
    /// Editing any of these shapes changes what the later migrations find on a fresh file.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Tables the later migrations never change, as the context maps them.
        migrationBuilder.Sql("""
            CREATE TABLE "folders" (
                "id" TEXT NOT NULL CONSTRAINT "pk_folders" PRIMARY KEY,
                "name" TEXT COLLATE NOCASE NOT NULL,
                "created_by" TEXT NOT NULL,
                "created_at" INTEGER NOT NULL
            );

            CREATE UNIQUE INDEX "ix_folders_name" ON "folders" ("name");

            CREATE TABLE "projects" (
                "id" TEXT NOT NULL CONSTRAINT "pk_projects" PRIMARY KEY,
                "name" TEXT NOT NULL,
                "client" TEXT NOT NULL,
                "template_id" TEXT NULL,
                "folder_id" TEXT NULL,
                "profile" TEXT NULL,
                "created_at" INTEGER NOT NULL,
                "updated_at" INTEGER NOT NULL,
                "sfdt" TEXT NULL,
                "search_text" TEXT NOT NULL DEFAULT '',
                "deleted_at" INTEGER NULL,
                "deleted_by" TEXT NULL,
                CONSTRAINT "fk_projects_folders_folder_id" FOREIGN KEY ("folder_id") REFERENCES "folders" ("id") ON DELETE SET NULL
            );

            CREATE INDEX "ix_projects_deleted_at" ON "projects" ("deleted_at");

            CREATE INDEX "ix_projects_folder_id" ON "projects" ("folder_id");

            CREATE INDEX "ix_projects_updated_at" ON "projects" ("updated_at");

            CREATE TABLE "audit_events" (
                "id" TEXT NOT NULL CONSTRAINT "pk_audit_events" PRIMARY KEY,
                "project_id" TEXT NULL,
                "actor" TEXT NOT NULL,
                "action" TEXT NOT NULL,
                "detail" TEXT NULL,
                "at" INTEGER NOT NULL
            );

            CREATE INDEX "ix_audit_events_project_id_at" ON "audit_events" ("project_id", "at");

            CREATE TABLE "connections" (
                "provider" TEXT NOT NULL CONSTRAINT "pk_connections" PRIMARY KEY,
                "enabled" INTEGER NOT NULL,
                "account" TEXT NOT NULL,
                "host" TEXT NOT NULL,
                "secret" TEXT NOT NULL,
                "needs_reconnect" INTEGER NOT NULL,
                "connected_at" INTEGER NOT NULL,
                "updated_at" INTEGER NOT NULL
            );

            CREATE TABLE "own_templates" (
                "id" TEXT NOT NULL CONSTRAINT "pk_own_templates" PRIMARY KEY,
                "name" TEXT NOT NULL,
                "description" TEXT NOT NULL,
                "sfdt" TEXT NOT NULL,
                "outline" TEXT NULL,
                "source" TEXT NOT NULL,
                "created_by" TEXT NOT NULL,
                "created_at" INTEGER NOT NULL
            );

            CREATE TABLE "document_signers" (
                "project_id" TEXT NOT NULL,
                "id" TEXT NOT NULL,
                "name" TEXT NOT NULL,
                "email" TEXT NOT NULL,
                "position" INTEGER NOT NULL,
                "created_at" INTEGER NOT NULL,
                CONSTRAINT "pk_document_signers" PRIMARY KEY ("project_id", "id"),
                CONSTRAINT "fk_document_signers_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE TABLE "signature_requests" (
                "id" TEXT NOT NULL CONSTRAINT "pk_signature_requests" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "remote_id" TEXT NULL,
                "status" TEXT NOT NULL,
                "title" TEXT NOT NULL,
                "sent_by" TEXT NOT NULL,
                "snapshot" TEXT NULL,
                "created_at" INTEGER NOT NULL,
                "sent_at" INTEGER NULL,
                "completed_at" INTEGER NULL,
                "voided_at" INTEGER NULL,
                "last_synced_at" INTEGER NULL,
                "last_error" TEXT NULL,
                "applied_at" INTEGER NULL,
                CONSTRAINT "fk_signature_requests_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX "ix_signature_requests_project_id" ON "signature_requests" ("project_id") WHERE status IN ('Sent', 'Completed');

            CREATE INDEX "ix_signature_requests_project_id_created_at" ON "signature_requests" ("project_id", "created_at");

            CREATE INDEX "ix_signature_requests_status" ON "signature_requests" ("status");

            CREATE TABLE "study_headings" (
                "id" TEXT NOT NULL CONSTRAINT "pk_study_headings" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "heading_id" TEXT NOT NULL,
                "parent_id" TEXT NOT NULL,
                "position" INTEGER NOT NULL,
                "title" TEXT NOT NULL,
                "usual" TEXT NULL,
                "brief" TEXT NULL,
                "at" INTEGER NOT NULL,
                CONSTRAINT "fk_study_headings_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE INDEX "ix_study_headings_project_id_heading_id" ON "study_headings" ("project_id", "heading_id");

            CREATE TABLE "study_lookups" (
                "id" TEXT NOT NULL CONSTRAINT "pk_study_lookups" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "server" TEXT NOT NULL,
                "tool" TEXT NOT NULL,
                "arguments" TEXT NOT NULL,
                "hash" TEXT NOT NULL,
                "output" TEXT NOT NULL,
                "heading_id" TEXT NOT NULL,
                "at" INTEGER NOT NULL,
                CONSTRAINT "fk_study_lookups_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX "ix_study_lookups_project_id_server_tool_hash" ON "study_lookups" ("project_id", "server", "tool", "hash");

            CREATE TABLE "brief_entries" (
                "id" TEXT NOT NULL CONSTRAINT "pk_brief_entries" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "section_id" TEXT NOT NULL,
                "name" TEXT NOT NULL,
                "created_at" INTEGER NOT NULL,
                CONSTRAINT "fk_brief_entries_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE INDEX "ix_brief_entries_project_id_section_id" ON "brief_entries" ("project_id", "section_id");

            CREATE TABLE "brief_answers" (
                "id" TEXT NOT NULL CONSTRAINT "pk_brief_answers" PRIMARY KEY,
                "entry_id" TEXT NOT NULL,
                "question_id" TEXT NOT NULL,
                "text" TEXT NOT NULL,
                "cities" TEXT NOT NULL,
                "updated_at" INTEGER NOT NULL,
                "updated_by" TEXT NOT NULL,
                CONSTRAINT "fk_brief_answers_brief_entries_entry_id" FOREIGN KEY ("entry_id") REFERENCES "brief_entries" ("id") ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX "ix_brief_answers_entry_id_question_id" ON "brief_answers" ("entry_id", "question_id");

            CREATE TABLE "brief_attachments" (
                "id" TEXT NOT NULL CONSTRAINT "pk_brief_attachments" PRIMARY KEY,
                "entry_id" TEXT NOT NULL,
                "question_id" TEXT NOT NULL,
                "file_name" TEXT NOT NULL,
                "content_type" TEXT NOT NULL,
                "size" INTEGER NOT NULL,
                "sha256" TEXT NOT NULL,
                "added_at" INTEGER NOT NULL,
                "added_by" TEXT NOT NULL,
                CONSTRAINT "fk_brief_attachments_brief_entries_entry_id" FOREIGN KEY ("entry_id") REFERENCES "brief_entries" ("id") ON DELETE CASCADE
            );

            CREATE INDEX "ix_brief_attachments_entry_id_question_id" ON "brief_attachments" ("entry_id", "question_id");

            CREATE TABLE "brief_information" (
                "id" TEXT NOT NULL CONSTRAINT "pk_brief_information" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "kind" TEXT NOT NULL,
                "title" TEXT NOT NULL,
                "text" TEXT NOT NULL,
                "created_at" INTEGER NOT NULL,
                "created_by" TEXT NOT NULL,
                "updated_at" INTEGER NOT NULL,
                CONSTRAINT "fk_brief_information_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE INDEX "ix_brief_information_project_id_created_at" ON "brief_information" ("project_id", "created_at");

            CREATE TABLE "brief_information_files" (
                "id" TEXT NOT NULL CONSTRAINT "pk_brief_information_files" PRIMARY KEY,
                "information_id" TEXT NOT NULL,
                "file_name" TEXT NOT NULL,
                "content_type" TEXT NOT NULL,
                "size" INTEGER NOT NULL,
                "sha256" TEXT NOT NULL,
                "added_at" INTEGER NOT NULL,
                "added_by" TEXT NOT NULL,
                CONSTRAINT "fk_brief_information_files_brief_information_information_id" FOREIGN KEY ("information_id") REFERENCES "brief_information" ("id") ON DELETE CASCADE
            );

            CREATE INDEX "ix_brief_information_files_information_id" ON "brief_information_files" ("information_id");
            """);

        // Tables in the shape that NamedVersions, the assist migrations and StudySources reshape.
        migrationBuilder.Sql("""
            CREATE TABLE "report_versions" (
                "id" TEXT NOT NULL CONSTRAINT "pk_report_versions" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "major" INTEGER NOT NULL,
                "minor" INTEGER NOT NULL,
                "label" TEXT NOT NULL,
                "author" TEXT NOT NULL,
                "prompt" TEXT NULL,
                "content" TEXT NOT NULL,
                "sfdt" TEXT NULL,
                "created_at" INTEGER NOT NULL,
                CONSTRAINT "fk_report_versions_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX "ix_report_versions_project_id_major_minor" ON "report_versions" ("project_id", "major", "minor");

            CREATE TABLE "report_documents" (
                "project_id" TEXT NOT NULL CONSTRAINT "pk_report_documents" PRIMARY KEY,
                "sfdt" TEXT NOT NULL,
                "updated_at" INTEGER NOT NULL,
                "updated_by" TEXT NOT NULL,
                CONSTRAINT "fk_report_documents_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE TABLE "section_assists" (
                "id" TEXT NOT NULL CONSTRAINT "pk_section_assists" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "heading_id" TEXT NOT NULL,
                "status" TEXT NOT NULL,
                "questions" TEXT NULL,
                "answers" TEXT NULL,
                "findings" TEXT NULL,
                "draft" TEXT NULL,
                "draft_inserted" INTEGER NOT NULL DEFAULT 0,
                "feedback" TEXT NULL,
                "working" TEXT NULL,
                "error" TEXT NULL,
                "activity" TEXT NOT NULL,
                "started_at" INTEGER NOT NULL,
                "started_by" TEXT NOT NULL,
                "updated_at" INTEGER NOT NULL,
                CONSTRAINT "fk_section_assists_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE INDEX "ix_section_assists_project_id_heading_id" ON "section_assists" ("project_id", "heading_id");

            CREATE TABLE "assist_versions" (
                "id" TEXT NOT NULL CONSTRAINT "pk_assist_versions" PRIMARY KEY,
                "assist_id" TEXT NOT NULL,
                "number" INTEGER NOT NULL,
                "blocks" TEXT NOT NULL,
                "note" TEXT NOT NULL,
                "by" TEXT NOT NULL,
                "at" INTEGER NOT NULL,
                CONSTRAINT "fk_assist_versions_section_assists_assist_id" FOREIGN KEY ("assist_id") REFERENCES "section_assists" ("id") ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX "ix_assist_versions_assist_id_number" ON "assist_versions" ("assist_id", "number");

            CREATE TABLE "study_facts" (
                "id" TEXT NOT NULL CONSTRAINT "pk_study_facts" PRIMARY KEY,
                "project_id" TEXT NOT NULL,
                "key" TEXT NOT NULL,
                "topic" TEXT NOT NULL,
                "statement" TEXT NOT NULL,
                "source" TEXT NOT NULL,
                "link" TEXT NULL,
                "heading_id" TEXT NOT NULL,
                "at" INTEGER NOT NULL,
                CONSTRAINT "fk_study_facts_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX "ix_study_facts_project_id_key" ON "study_facts" ("project_id", "key");
            """);

        // The search index statement comes from ProjectSearchIndex rather than being written here,
        // so this migration runs whatever CreateSql holds when it is applied. Changing CreateSql
        // changes what a fresh file gets, while existing files keep the table they already have.
        // SearchWithoutSources later reads project_id, name, client and body from project_search,
        // so the table created here must offer them under that name.
        migrationBuilder.Sql(ProjectSearchIndex.CreateSql);
    }

    /// <summary>
    /// Drops every table Up created, including the search index. Tables added by later migrations,
    /// such as study_sources and chat_messages, are not in this list.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The list runs from children to parents. study_facts and assist_versions go before
        // section_assists, and answers, attachments and files before the brief rows they hang
        // from. Every project-owned table goes before projects, and projects before folders. With
        // SQLite foreign keys on, dropping a parent first would make SQLite apply the foreign-key
        // actions of tables still present to its rows.
        foreach (var table in new[] { ProjectSearchIndex.Table, "study_facts", "assist_versions", "section_assists", "report_documents",
            "report_versions", "brief_information_files", "brief_information", "brief_attachments", "brief_answers",
            "brief_entries", "study_lookups", "study_headings", "signature_requests", "document_signers",
            "own_templates", "connections", "audit_events", "projects", "folders" })
        {
            // DropTable issues a plain DROP TABLE, which SQLite also accepts for a virtual table
            // such as the search index.
            migrationBuilder.DropTable(table);
        }
    }
}
