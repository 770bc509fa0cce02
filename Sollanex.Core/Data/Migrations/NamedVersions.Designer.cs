using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Sollanex.Core.Data;

#nullable disable

namespace Sollanex.Core.Data.Migrations
{
    [DbContext(typeof(SollanexDbContext))]
    [Migration("20261001174100_NamedVersions")]
    partial class NamedVersions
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

            modelBuilder.Entity("Sollanex.Core.Domain.Job", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER")
                        .HasColumnName("attempts");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_error");

                    b.Property<long?>("LockedUntil")
                        .HasColumnType("INTEGER")
                        .HasColumnName("locked_until");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("payload");

                    b.Property<long>("RunAfter")
                        .HasColumnType("INTEGER")
                        .HasColumnName("run_after");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasColumnName("type");

                    b.HasKey("Id")
                        .HasName("pk_jobs");

                    b.HasIndex("Status", "RunAfter")
                        .HasDatabaseName("ix_jobs_status_run_after");

                    b.ToTable("jobs", (string)null);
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

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<Guid?>("OpenVersionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("open_version_id");

                    b.Property<string>("SearchText")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("search_text");

                    b.Property<string>("SourceTitles")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("")
                        .HasColumnName("source_titles");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<long>("UpdatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at");

                    b.HasKey("Id")
                        .HasName("pk_projects");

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

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content");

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

            modelBuilder.Entity("Sollanex.Core.Domain.Source", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("ContentType")
                        .HasMaxLength(150)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER")
                        .HasColumnName("created_at");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT")
                        .HasColumnName("kind");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT")
                        .HasColumnName("project_id");

                    b.Property<long?>("SizeBytes")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size_bytes");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<string>("StatusDetail")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT")
                        .HasColumnName("status_detail");

                    b.Property<string>("StorageKey")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT")
                        .HasColumnName("storage_key");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.HasKey("Id")
                        .HasName("pk_sources");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("ix_sources_project_id");

                    b.ToTable("sources", (string)null);
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SourceChunk", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.PrimitiveCollection<string>("Embedding")
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding");

                    b.Property<int>("Ordinal")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ordinal");

                    b.Property<int?>("Page")
                        .HasColumnType("INTEGER")
                        .HasColumnName("page");

                    b.Property<Guid>("SourceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_id");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("text");

                    b.HasKey("Id")
                        .HasName("pk_source_chunks");

                    b.HasIndex("SourceId", "Ordinal")
                        .IsUnique()
                        .HasDatabaseName("ix_source_chunks_source_id_ordinal");

                    b.ToTable("source_chunks", (string)null);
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

            modelBuilder.Entity("Sollanex.Core.Domain.Source", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Project", null)
                        .WithMany("Sources")
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_sources_projects_project_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.SourceChunk", b =>
                {
                    b.HasOne("Sollanex.Core.Domain.Source", null)
                        .WithMany("Chunks")
                        .HasForeignKey("SourceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_source_chunks_sources_source_id");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Project", b =>
                {
                    b.Navigation("Sources");

                    b.Navigation("Versions");
                });

            modelBuilder.Entity("Sollanex.Core.Domain.Source", b =>
                {
                    b.Navigation("Chunks");
                });
#pragma warning restore 612, 618
        }
    }
}
