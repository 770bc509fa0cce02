using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Sollanex.Core.Data.Migrations;

// Takes the sources column out of the full-text search: the FTS5 table is
// rebuilt with the name, client and body columns, and its rows are carried over.
// Rolling back brings the sources column back empty.
public partial class SearchWithoutSources : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // FTS5 virtual tables cannot drop a column, so the table is rebuilt: copy rows into a new
        // table, then drop the old one and rename. The copy must come before the drop. The
        // tokenizer options match on both sides, so search results stay the same.
        migrationBuilder.Sql("""
            CREATE VIRTUAL TABLE project_search_new USING fts5(
                project_id UNINDEXED, name, client, body,
                tokenize = 'unicode61 remove_diacritics 0');
            INSERT INTO project_search_new (project_id, name, client, body) SELECT project_id, name, client, body FROM project_search;
            DROP TABLE project_search;
            ALTER TABLE project_search_new RENAME TO project_search;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The sources text is gone after Up, so every restored row gets an empty string there.
        migrationBuilder.Sql("""
            CREATE VIRTUAL TABLE project_search_old USING fts5(
                project_id UNINDEXED, name, client, sources, body,
                tokenize = 'unicode61 remove_diacritics 0');
            INSERT INTO project_search_old (project_id, name, client, sources, body) SELECT project_id, name, client, '', body FROM project_search;
            DROP TABLE project_search;
            ALTER TABLE project_search_old RENAME TO project_search;
            """);
    }
}
