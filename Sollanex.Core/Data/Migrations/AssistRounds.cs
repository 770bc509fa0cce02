using Microsoft.EntityFrameworkCore.Migrations;

namespace Sollanex.Core.Data.Migrations;

/// <inheritdoc />
public partial class AssistRounds : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both new columns are nullable, so existing rows stay valid until the UPDATE below fills
        // rounds; rows whose questions is null keep a null rounds.
        migrationBuilder.AddColumn<string>(
            name: "rounds",
            table: "section_assists",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "research",
            table: "section_assists",
            type: "TEXT",
            nullable: true);

        // Existing assists becomes the first round.
        migrationBuilder.Sql(
            @"UPDATE section_assists
SET rounds = json_array(json_object('questions', json(questions), 'answers', json(coalesce(answers, '{}'))))
WHERE questions IS NOT NULL;");

        // The drops must come after the UPDATE, which reads questions and answers; dropping first
        // would lose that data.
        migrationBuilder.DropColumn(
            name: "questions",
            table: "section_assists");

        migrationBuilder.DropColumn(
            name: "answers",
            table: "section_assists");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "questions",
            table: "section_assists",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "answers",
            table: "section_assists",
            type: "TEXT",
            nullable: true);

        // Only the first round comes back, and later rounds and any research text are lost when
        // the drops below run. SQLite's json_extract returns object values as JSON text, so a row
        // migrated with null answers gets back '{}' rather than null.
        migrationBuilder.Sql(
            @"UPDATE section_assists
SET questions = json_extract(rounds, '$[0].questions'), answers = json_extract(rounds, '$[0].answers')
WHERE rounds IS NOT NULL;");

        migrationBuilder.DropColumn(
            name: "rounds",
            table: "section_assists");

        migrationBuilder.DropColumn(
            name: "research",
            table: "section_assists");
    }
}
