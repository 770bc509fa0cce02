using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Sollanex.Core.Data;

#nullable disable

namespace Sollanex.Core.Data.Migrations;

/// <summary>
/// The assist's interactive chat: per-section conversation rows. Paragraphs change
/// representation — each entry of the flat <c>["…"]</c> array becomes an array of segment
/// objects <c>[{"text":"…","review":false}]</c> for revisit review.
/// </summary>
public partial class AssistConversation : Migration
{
    /// <summary>
    /// The reshape runs before the schema changes. A draft whose paragraphs array is empty or
    /// missing has no element at index 0, so json_type returns NULL and the row is skipped.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Re-shape any already-persisted drafts: a paragraph that is still the legacy JSON
        // string is wrapped in a one-element array of objects. Already-shaped paragraphs carry
        // a JSON array at path 0, so the `json_type(...) = 'text'` guard leaves both re-runs
        // and fresh drafts untouched. The subquery's array is passed through json(), so json_set
        // stores it as an array and not as a string.
        migrationBuilder.Sql(
            @"UPDATE section_assists SET draft = json_set(draft, '$.paragraphs',
    json((SELECT json_group_array(json_array(json_object('text', p.value, 'review', json('false')))) FROM json_each(draft, '$.paragraphs') p)))
WHERE draft IS NOT NULL AND json_type(draft, '$.paragraphs[0]') = 'text';");

        migrationBuilder.AddColumn<string>(
            name: "step_results",
            table: "section_assists",
            type: "TEXT",
            nullable: true);

        migrationBuilder.CreateTable(
            name: "assist_messages",
            columns: table => new
            {
                id = table.Column<Guid>(type: "TEXT", nullable: false),
                assist_id = table.Column<Guid>(type: "TEXT", nullable: false),
                role = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                text = table.Column<string>(type: "TEXT", nullable: false),
                highlights = table.Column<int>(type: "INTEGER", nullable: true),
                author = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                at = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_assist_messages", x => x.id);
                // Deleting a section_assists row also deletes all of its messages.
                table.ForeignKey(
                    name: "fk_assist_messages_section_assists_assist_id",
                    column: x => x.assist_id,
                    principalTable: "section_assists",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Pairs assist_id with at, so one assist's messages can be read in time order from the
        // index.
        migrationBuilder.CreateIndex(
            name: "ix_assist_messages_assist_id_at",
            table: "assist_messages",
            columns: new[] { "assist_id", "at" });
    }

    /// <summary>
    /// Steps run in reverse of Up: the messages table goes first, then the step_results column,
    /// then the drafts are flattened.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "assist_messages");

        migrationBuilder.DropColumn(
            name: "step_results",
            table: "section_assists");

        // Reverses the paragraph reshape by joining each paragraph's segment texts with no
        // separator, so a paragraph split into several segments comes back as one string and every
        // review flag is lost. Only the first paragraph's type is checked; a draft with an empty
        // or missing paragraphs array is left as it is.
        migrationBuilder.Sql(
            @"UPDATE section_assists SET draft = json_set(draft, '$.paragraphs',
    (SELECT json_group_array((SELECT group_concat(json_extract(s.value, '$.text'), '') FROM json_each(p.value) s)) FROM json_each(draft, '$.paragraphs') p))
WHERE draft IS NOT NULL AND json_type(draft, '$.paragraphs[0]') = 'array';");
    }
}
