#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <inheritdoc />
    public partial class WrittenSections : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Approved sections were already written into the document, so they
            // become Written, as do drafted sections that were already inserted.
            migrationBuilder.Sql(
                "UPDATE section_assists SET status = 'Written' " +
                "WHERE status = 'Approved' OR (status = 'Drafted' AND draft_inserted = 1);");

            // Reshape each stored draft into its text parts and its citations.
            // Applied regardless of the assist's state.
            migrationBuilder.Sql(
                "UPDATE section_assists SET draft = json_object(" +
                "'paragraphs', (SELECT json_group_array(json_extract(p.value, '$.text')) FROM json_each(draft, '$.paragraphs') p)," +
                "'sources', (SELECT json_group_array(json_object('name', json_extract(s.value, '$.title'), 'link', json_extract(s.value, '$.location'), 'description', '')) " +
                "FROM json_each(draft, '$.sources') s)) " +
                "WHERE draft IS NOT NULL;");

            // Nullable because rows that already exist get no value here: every row starts with
            // section_text NULL, including those just marked Written, and nothing in this
            // migration fills it. A non-null column would need a default for those rows.
            migrationBuilder.AddColumn<string>(
                name: "section_text",
                table: "section_assists",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any section text saved after the upgrade is lost on rollback. Every Written row
            // turns into Approved below, including rows that were Drafted with draft_inserted = 1
            // before the upgrade.
            migrationBuilder.DropColumn(
                name: "section_text",
                table: "section_assists");

            // Restore the enum statuses (data only; the body shape isn't undone).
            migrationBuilder.Sql(
                "UPDATE section_assists SET status = 'Approved' WHERE status = 'Written';");
        }
    }
}
