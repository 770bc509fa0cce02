/*
 * Drops the text column findings from section_assists on upgrade and re-adds it on downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <inheritdoc />
    public partial class RemoveAssistFindings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Any values stored in findings are lost here; Down brings back only the empty column.
            migrationBuilder.DropColumn(
                name: "findings",
                table: "section_assists");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default value.
            migrationBuilder.AddColumn<string>(
                name: "findings",
                table: "section_assists",
                type: "TEXT",
                nullable: true);
        }
    }
}
