using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <summary>
    /// The document chat's messages, and what the chain before it leaves out of the model: the
    /// section_assists rebuilds drop edits and section_blocks, and NamedVersions keeps the old
    /// report_versions.content as a required column that nothing writes.
    /// </summary>
    [DbContext(typeof(SollanexDbContext))]
    [Migration("20261005090000_DocumentChat")]
    public partial class DocumentChat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""
                CREATE TABLE "chat_messages" (
                    "id" TEXT NOT NULL CONSTRAINT "pk_chat_messages" PRIMARY KEY,
                    "project_id" TEXT NOT NULL,
                    "author" TEXT NOT NULL,
                    "role" TEXT NOT NULL,
                    "text" TEXT NOT NULL,
                    "draft" TEXT NULL,
                    "selection" TEXT NULL,
                    "heading" TEXT NULL,
                    "status" TEXT NOT NULL,
                    "working" TEXT NULL,
                    "sources" TEXT NULL,
                    "error" TEXT NULL,
                    "at" INTEGER NOT NULL,
                    CONSTRAINT "fk_chat_messages_projects_project_id" FOREIGN KEY ("project_id") REFERENCES "projects" ("id") ON DELETE CASCADE
                );

                CREATE INDEX "ix_chat_messages_project_id_at" ON "chat_messages" ("project_id", "at");
                """);

            migrationBuilder.AddColumn<string>(name: "edits", table: "section_assists", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>(name: "section_blocks", table: "section_assists", type: "TEXT", nullable: true);

            // With no stored model here EF can't rebuild the table, and SQLite drops a column itself.
            migrationBuilder.Sql("ALTER TABLE report_versions DROP COLUMN content;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("ALTER TABLE report_versions ADD COLUMN content TEXT NOT NULL DEFAULT '';");
            migrationBuilder.Sql("ALTER TABLE section_assists DROP COLUMN section_blocks;");
            migrationBuilder.Sql("ALTER TABLE section_assists DROP COLUMN edits;");
            migrationBuilder.DropTable(name: "chat_messages");
        }
    }
}
