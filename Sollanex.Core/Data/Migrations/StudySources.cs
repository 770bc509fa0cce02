/*
 * Moves each study fact from inline source text to a required reference into a new study_sources
 * table, where sources are kept per project. Up empties study_facts and swaps its old link and
 * source columns for evidence and source_id. It then creates study_sources with a cascading link
 * to projects, and indexes and links source_id. Down undoes these steps in reverse order: it drops
 * the foreign key before the table it points at, and the index before its column.
 */
namespace Sollanex.Core.Data.Migrations;

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Sollanex.Core.Data;

/// <inheritdoc />
public partial class StudySources : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing facts have no source row to point at; drop them before the
        // required source link is added.
        migrationBuilder.Sql("DELETE FROM study_facts;");

        migrationBuilder.DropColumn(
            name: "link",
            table: "study_facts");

        migrationBuilder.DropColumn(
            name: "source",
            table: "study_facts");

        migrationBuilder.AddColumn<string>(
            name: "evidence",
            table: "study_facts",
            type: "TEXT",
            maxLength: 600,
            nullable: true);

        // The column is not nullable, so every fact must name a source. Adding it works only
        // because the DELETE above left no rows that would need a value.
        migrationBuilder.AddColumn<Guid>(
            name: "source_id",
            table: "study_facts",
            type: "TEXT",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

        migrationBuilder.CreateTable(
            name: "study_sources",
            columns: table => new
            {
                id = table.Column<Guid>(type: "TEXT", nullable: false),
                at = table.Column<long>(type: "INTEGER", nullable: false),
                heading_id = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                key = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                link = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                name = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                project_id = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_study_sources", x => x.id);
                table.ForeignKey(
                    name: "fk_study_sources_projects_project_id",
                    column: x => x.project_id,
                    principalTable: "projects",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "ix_study_facts_source_id",
            table: "study_facts",
            column: "source_id");

        // The index is unique over both columns, so a project holds at most one source per key.
        // Different projects may still reuse a key: projects A and B can each have a source keyed
        // "x".
        migrationBuilder.CreateIndex(
            name: "ix_study_sources_project_id_key",
            table: "study_sources",
            columns: new[] { "project_id", "key" },
            unique: true);

        // This link is added last because study_sources must already exist. With cascade here and
        // on the projects link, deleting a project removes its sources and, through them, their
        // facts.
        migrationBuilder.AddForeignKey(
            name: "fk_study_facts_study_sources_source_id",
            table: "study_facts",
            column: "source_id",
            principalTable: "study_sources",
            principalColumn: "id",
            onDelete: ReferentialAction.Cascade);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The foreign key is dropped first because it refers to study_sources, which is dropped
        // next.
        migrationBuilder.DropForeignKey(
            name: "fk_study_facts_study_sources_source_id",
            table: "study_facts");

        migrationBuilder.DropTable(
            name: "study_sources");

        // The index on source_id has to be dropped before that column can be.
        migrationBuilder.DropIndex(
            name: "ix_study_facts_source_id",
            table: "study_facts");

        migrationBuilder.DropColumn(
            name: "evidence",
            table: "study_facts");

        migrationBuilder.DropColumn(
            name: "source_id",
            table: "study_facts");

        // Facts deleted by Up are not brought back. Down restores only the old column layout, with
        // link at its former size.
        migrationBuilder.AddColumn<string>(
            name: "link",
            table: "study_facts",
            type: "TEXT",
            maxLength: 2000,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "source",
            table: "study_facts",
            type: "TEXT",
            maxLength: 300,
            nullable: false,
            defaultValue: "");
    }
}
