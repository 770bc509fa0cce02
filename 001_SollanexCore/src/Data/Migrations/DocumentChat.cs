using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    /// <inheritdoc />
    public partial class DocumentChat : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
