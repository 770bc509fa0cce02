#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Sollanex.Core.Data;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    [DbContext(typeof(SollanexDbContext))]
    [Migration("20261002112707_WrittenSections")]
    partial class WrittenSections
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("Sollanex.Core.Domain.AuditEvent", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor");

                    b.Property<long>("At")
                        .HasColumnType("INTEGER")
                        .HasColumnName("at");

                    b.Property<string>("Detail")
                        .HasColumnType("TEXT")
                        .HasColumnName("detail");

                    b.Property<Guid?>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.HasKey("Id")
                        .HasName("pk_audit_events");

                    b.HasIndex("ProjectId", "At")
                        .HasDatabaseName("ix_audit_events_project_id_at");

                    b.ToTable("audit_events", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Client")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("client");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<long?>("DeletedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("deleted_at");

                    b.Property<string>("DeletedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("deleted_by");

                    b.PrimitiveCollection<string>("Locations")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("locations");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<Guid?>("OpenVersionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("open_version_id");

                    b.PrimitiveCollection<string>("Products")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("products");

                    b.Property<string>("SearchText")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("search_text");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<string>("TemplateId")
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("template_id");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.HasKey("Id")
                        .HasName("pk_projects");

                    b.HasIndex("DeletedAt")
                        .HasDatabaseName("ix_projects_deleted_at");

                    b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_projects_updated_at");

                    b.ToTable("projects", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<Guid?>("BasedOnId")
                        .HasColumnType("TEXT")
                        .HasColumnName("based_on_id");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    b.Property<string>("DraftSfdt")
                        .HasColumnType("TEXT")
                        .HasColumnName("draft_sfdt");

                    b.Property<long?>("DraftUpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("draft_updated_at");

                    b.Property<string>("DraftUpdatedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("draft_updated_by");

                    b.Property<int>("Major")
                        .HasColumnType("INTEGER")
                        .HasColumnName("major");

                    b.Property<int>("Minor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("minor");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("Notes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("notes");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<int>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER")
                        .HasColumnName("revision");

                    b.Property<long>("SavedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("saved_at");

                    b.Property<string>("SavedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("saved_by");

                    b.Property<string>("Sfdt")
                        .HasColumnType("TEXT")
                        .HasColumnName("sfdt");

                    b.HasKey("Id")
                        .HasName("pk_report_versions");

                    b.HasIndex("ProjectId", "SavedAt")
                        .HasDatabaseName("ix_report_versions_project_id_saved_at");

                    b.HasIndex("ProjectId", "Major", "Minor")
                        .IsUnique()
                        .HasDatabaseName("ix_report_versions_project_id_major_minor");

                    b.ToTable("report_versions", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.PrimitiveCollection<string>("Activity")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("activity");

                    b.Property<string>("Draft")
                        .HasColumnType("TEXT")
                        .HasColumnName("draft");

                    b.Property<bool>("DraftInserted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("draft_inserted");

                    b.Property<string>("Error")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT")
                        .HasColumnName("error");

                    b.Property<string>("Feedback")
                        .HasColumnType("TEXT")
                        .HasColumnName("feedback");

                    b.Property<string>("HeadingId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT")
                        .HasColumnName("heading_id");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<string>("Research")
                        .HasColumnType("TEXT")
                        .HasColumnName("research");

                    b.Property<string>("Rounds")
                        .HasColumnType("TEXT")
                        .HasColumnName("rounds");

                    b.Property<string>("SectionText")
                        .HasColumnType("TEXT")
                        .HasColumnName("section_text");

                    b.Property<long>("StartedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("started_at");

                    b.Property<string>("StartedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("started_by");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.Property<string>("Working")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("working");

                    b.HasKey("Id")
                        .HasName("pk_section_assists");

                    b.HasIndex("ProjectId", "HeadingId")
                        .HasDatabaseName("ix_section_assists_project_id_heading_id");

                    b.ToTable("section_assists", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.ReportVersion", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany("Versions")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_report_versions_projects_project_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SectionAssist", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_section_assists_projects_project_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Navigation("Versions");
                });
#pragma warning restore 612, 618
        }
    }
}
