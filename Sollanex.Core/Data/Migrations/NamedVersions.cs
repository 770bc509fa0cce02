/*
 * Moves report storage from one working document per project to named, individually saved report
 * versions. Up adds the new version and project columns, fills them with raw SQL from the old
 * label and author columns and the report_documents table, and only then drops the old table and
 * columns. The SQL must therefore stay between the column additions and the drops. Down drops the
 * new columns, renames saved_by back to author and recreates the old columns and table, but copies
 * no version content back into report_documents.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Sollanex.Core.Data;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <inheritdoc />
    public partial class NamedVersions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable columns need no default, so existing rows get NULL here and no version
            // starts out with a draft or a based-on link.
            migrationBuilder.AddColumn<string>(
                name: "draft_sfdt",
                table: "report_versions",
                type: "TEXT",
                nullable: true);

            // A NOT NULL column added to a table that already has rows needs a default; the
            // backfill below then overwrites saved_by and created_by with the old author value.
            migrationBuilder.AddColumn<string>(
                name: "saved_by",
                table: "report_versions",
                type: "TEXT",
                maxLength: 200,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<Guid>(
                name: "based_on_id",
                table: "report_versions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "created_by",
                table: "report_versions",
                type: "TEXT",
                maxLength: 200,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<long>(
                name: "draft_updated_at",
                table: "report_versions",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "draft_updated_by",
                table: "report_versions",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // The first backfill builds each existing row's name from its version numbers, so
            // major 2 and minor 3 become 'v2.3'.
            migrationBuilder.AddColumn<string>(
                name: "name",
                table: "report_versions",
                type: "TEXT",
                maxLength: 120,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "notes",
                table: "report_versions",
                type: "TEXT",
                maxLength: 2000,
                nullable: true);

            // The model marks revision as the concurrency token, so every existing row starts at 0
            // and later updates are checked against the stored value.
            migrationBuilder.AddColumn<int>(
                name: "revision",
                table: "report_versions",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The 0 default does not survive the backfill: saved_at takes created_at first, and
            // the latest version of a project that has a working document then takes that
            // document's updated_at.
            migrationBuilder.AddColumn<long>(
                name: "saved_at",
                table: "report_versions",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Filled after the backfill with each project's highest version.
            migrationBuilder.AddColumn<Guid>(
                name: "open_version_id",
                table: "projects",
                type: "TEXT",
                nullable: true);

            // Backfill: existing data predates named versions, so each saved
            // snapshot inherits its version code as the name, the legacy label
            // as its notes and the original author.
            migrationBuilder.Sql(
                "UPDATE report_versions SET\r\n" +
                "    name = 'v' || major || '.' || minor,\r\n" +
                "    notes = label,\r\n" +
                "    created_by = author,\r\n" +
                "    saved_by = author,\r\n" +
                "    saved_at = created_at;");

            // The most recent version of every project inherits the old single
            // working document (if one existed) as its saved content.
            migrationBuilder.Sql(
                "UPDATE report_versions SET\r\n" +
                "    sfdt = (SELECT d.sfdt FROM report_documents d WHERE d.project_id = report_versions.project_id),\r\n" +
                "    saved_at = (SELECT d.updated_at FROM report_documents d WHERE d.project_id = report_versions.project_id),\r\n" +
                "    saved_by = (SELECT d.updated_by FROM report_documents d WHERE d.project_id = report_versions.project_id)\r\n" +
                "WHERE EXISTS (SELECT 1 FROM report_documents d WHERE d.project_id = report_versions.project_id)\r\n" +
                "  AND id = (SELECT v.id FROM report_versions v WHERE v.project_id = report_versions.project_id\r\n" +
                "            ORDER BY v.major DESC, v.minor DESC LIMIT 1);");

            // Orders by major and then minor, so a project with versions 1.9 and 2.0 opens 2.0; a
            // project with no versions gets NULL because the scalar subquery yields no row.
            migrationBuilder.Sql(
                "UPDATE projects SET open_version_id =\r\n" +
                "    (SELECT v.id FROM report_versions v WHERE v.project_id = projects.id ORDER BY v.major DESC, v.minor DESC LIMIT 1);");

            // The drops run after the SQL above, which reads report_documents and the label and
            // author columns; moving them earlier would make those statements fail.
            migrationBuilder.DropTable(
                name: "report_documents");

            migrationBuilder.DropColumn(
                name: "label",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "prompt",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "author",
                table: "report_versions");

            // Serves listing a project's versions by save time; Down drops it first, before
            // dropping the saved_at column it covers.
            migrationBuilder.CreateIndex(
                name: "ix_report_versions_project_id_saved_at",
                table: "report_versions",
                columns: new[] { "project_id", "saved_at" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "ix_report_versions_project_id_saved_at",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "based_on_id",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "created_by",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "draft_updated_at",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "draft_updated_by",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "name",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "notes",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "revision",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "saved_at",
                table: "report_versions");

            migrationBuilder.DropColumn(
                name: "open_version_id",
                table: "projects");

            // Renaming makes the last saver of each version its author; created_by, which Up
            // filled with the same value, is already dropped above.
            migrationBuilder.RenameColumn(
                name: "saved_by",
                table: "report_versions",
                newName: "author");

            migrationBuilder.DropColumn(
                name: "draft_sfdt",
                table: "report_versions");

            migrationBuilder.AddColumn<string>(
                name: "prompt",
                table: "report_versions",
                type: "TEXT",
                nullable: true);

            // Comes back as an empty string for every row, since the old label text was moved into
            // notes, which Down drops above.
            migrationBuilder.AddColumn<string>(
                name: "label",
                table: "report_versions",
                type: "TEXT",
                maxLength: 300,
                nullable: false,
                defaultValue: "");

            // Recreated without rows; nothing is copied back from report_versions.
            migrationBuilder.CreateTable(
                name: "report_documents",
                columns: table => new
                {
                    project_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    revision = table.Column<int>(type: "INTEGER", nullable: false),
                    sfdt = table.Column<string>(type: "TEXT", nullable: false),
                    updated_at = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_by = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by project_id, so each project can hold at most one working document.
                    table.PrimaryKey("pk_report_documents", x => x.project_id);
                    // Deleting a project also deletes its working document.
                    table.ForeignKey(
                        name: "fk_report_documents_projects_project_id",
                        column: x => x.project_id,
                        principalTable: "projects",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
