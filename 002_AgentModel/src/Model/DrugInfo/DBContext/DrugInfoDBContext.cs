/*
 * Keeps a local SQLite drug-information database and the Entity Framework Core model that maps its
 * tables. Both constructors point at a druginfo.db file in the database folder, and the
 * parameterless one creates that folder first. InitDatabase and SyncDatabaseFile bring a database
 * file into a usable state. After EnsureCreated or after copying a new file over the current one,
 * each runs the same three idempotent steps on a raw open connection: add missing 등록일 columns, add
 * a missing OrderSeq column, and create missing multilingual tables. GetSupportedLanguageCodes
 * then reads the language codes present in the A4 multilingual table.
 */
using AgentModel.Util;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using System.Linq;
using NLog;

namespace AgentModel.Model.DrugInfo.DBContext
{
    /// <summary>
    /// 의약품 정보, 복약안내 등을 관리하는 EF Core DbContext입니다.
    /// </summary>
    public class DrugInfoDBContext : DbContext
    {
        // NLog Logger
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolves to the same file path that GetDatabaseConnectionString builds. It is computed
        /// once when the type is first used, and unlike GetDatabaseConnectionString it does not
        /// create the folder.
        /// </summary>
        public static readonly string DrugInfoDBFilePath =
            Path.Combine(FileUtils.GetDatabaseFolderPath(), @"druginfo.db");

        /// <summary>
        /// Uses whatever provider and connection the caller configured in options and adds nothing
        /// of its own.
        /// </summary>
        public DrugInfoDBContext(DbContextOptions<DrugInfoDBContext> options)
            : base(options)
        {
        }

        public virtual DbSet<ProductInfo> ProductInfos { get; set; }
        public virtual DbSet<터울주성분> 터울주성분 { get; set; }
        public virtual DbSet<터울약품분류> 터울약품분류 { get; set; }
        public virtual DbSet<터울복약안내A4> 터울복약안내A4 { get; set; }
        public virtual DbSet<터울주성분A4복약안내매핑> 터울주성분A4복약안내매핑 { get; set; }
        public virtual DbSet<터울복약안내A5> 터울복약안내A5 { get; set; }
        public virtual DbSet<터울주성분A5복약안내매핑> 터울주성분A5복약안내매핑 { get; set; }
        public virtual DbSet<터울픽토그램> 터울픽토그램 { get; set; }
        public virtual DbSet<터울주성분픽토그램매핑> 터울주성분픽토그램매핑 { get; set; }
        public virtual DbSet<터울약효설명> 터울약효설명 { get; set; }

        // ---- 다국어 컬럼 ----
        public virtual DbSet<터울복약안내A4_다국어> 터울복약안내A4_다국어 { get; set; }
        public virtual DbSet<터울복약안내A5_다국어> 터울복약안내A5_다국어 { get; set; }
        public virtual DbSet<터울약품분류_다국어> 터울약품분류_다국어 { get; set; }
        public virtual DbSet<터울약효설명_다국어> 터울약효설명_다국어 { get; set; }

        // ---- 코드별 약품정보 mapping 테이블 ----
        public virtual DbSet<ProductCodeEdiMapping> ProductCodeEdiMappings { get; set; }
        public virtual DbSet<ProductCodeDikMapping> ProductCodeDikMappings { get; set; }

        // ---- 음식물 상호작용 테이블 ----
        public virtual DbSet<음식물상호작용대체> 음식물상호작용대체 { get; set; }

        // ---- 처방전 조회 쿼리 모델 ----
        public virtual DbSet<RaltavelPrescriptionQueryModel> RaltavelPrescriptionQueryModel { get; set; }

        /// <summary>
        /// Always targets SQLite at druginfo.db, and the connection string is built before the base
        /// constructor runs, so the folder exists before any connection opens.
        /// </summary>
        public DrugInfoDBContext()
            : base(new DbContextOptionsBuilder<DrugInfoDBContext>()
                .UseSqlite(GetDatabaseConnectionString()).Options)
        {
        }

        /// <summary>
        /// Builds "Data Source=&lt;folder&gt;/druginfo.db" for Microsoft.Data.Sqlite.
        /// </summary>
        public static string GetDatabaseConnectionString()
        {
            string dbFolder = FileUtils.GetDatabaseFolderPath();

            // SQLite creates a missing database file on open but not a missing directory, so the
            // folder is created here.
            if (!Directory.Exists(dbFolder))
            {
                Directory.CreateDirectory(dbFolder);
            }

            return $"Data Source={Path.Combine(dbFolder, "druginfo.db")}";
        }

        /// <summary>
        /// Declares the composite keys. The mapping and multilingual classes carry no [Key]
        /// attribute, so without these HasKey calls EF Core could not find a key for them and would
        /// fail while building the model. Configuring the same entity again with the same key
        /// leaves the model as it was.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ProductCodeEdiMapping>(b =>
            {
                b.HasKey(c => new { c.ProductCode, c.EdiCode });
            });
            modelBuilder.Entity<ProductCodeDikMapping>(b =>
            {
                b.HasKey(c => new { c.ProductCode, c.DikCode });
            });
            modelBuilder.Entity<터울주성분>(b =>
            {
                // A single-property key on 심평원성분코드, the same key that the [Key] attribute on that
                // class already declares.
                b.HasKey(c => new { c.심평원성분코드 });
            });
            modelBuilder.Entity<터울주성분A4복약안내매핑>(b =>
            {
                b.HasKey(c => new { c.심평원성분코드, c.복약안내A4ID });
            });
            modelBuilder.Entity<터울주성분A5복약안내매핑>(b =>
            {
                b.HasKey(c => new { c.심평원성분코드, c.복약안내A5ID });
            });
            modelBuilder.Entity<터울주성분픽토그램매핑>(b =>
            {
                b.HasKey(c => new { c.심평원성분코드, c.픽토그램Code });
            });
            modelBuilder.Entity<터울주성분픽토그램매핑>(b =>
            {
                b.HasKey(c => new { c.심평원성분코드, c.픽토그램Code });
            });
            modelBuilder.Entity<ProductCodeEdiMapping>(b =>
            {
                b.HasKey(c => new { c.ProductCode, c.EdiCode });
            });
            modelBuilder.Entity<ProductCodeDikMapping>(b =>
            {
                b.HasKey(c => new { c.ProductCode, c.DikCode });
            });

            // ---- 다국어 컬럼 PK ----
            modelBuilder.Entity<터울복약안내A4_다국어>(b =>
            {
                // Because 언어 is part of each multilingual key, a row exists at most once per
                // source id and language. These keys match the PRIMARY KEY clauses in
                // EnsureMultilingualTables, so tables created either way agree with the model.
                b.HasKey(c => new { c.복약안내A4ID, c.언어 });
            });

            modelBuilder.Entity<터울복약안내A5_다국어>(b =>
            {
                b.HasKey(c => new { c.복약안내A5ID, c.언어 });
            });

            modelBuilder.Entity<터울약품분류_다국어>(b =>
            {
                b.HasKey(c => new { c.약품분류ID, c.언어 });
            });

            modelBuilder.Entity<터울약효설명_다국어>(b =>
            {
                b.HasKey(c => new { c.약효설명ID, c.언어 });
            });
        }

        /// <summary>
        /// 기존 DB 파일을 교체하고 스키마 체크
        /// </summary>
        /// <param name="newDBFilePath">새 파일 경로</param>
        public void SyncDatabaseFile(string newDBFilePath)
        {
            try
            {
                // 현재 연결된 DB 경로 획득
                var currentDBFilePath = this.Database.GetDbConnection().DataSource;

                var conn = this.Database.GetDbConnection();
                // The context's connection may still be open from earlier queries, and it would
                // keep the file held while File.Copy overwrites it.
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }

                // DB 파일 교체
                File.Copy(newDBFilePath, currentDBFilePath, true);

                // DB 파일 교체 후 강제로 연결된 후 스키마 체크
                Database.OpenConnection();

                // The copied file can lack the columns and tables this model expects, so the same
                // idempotent schema steps as in InitDatabase run on it. They need the open
                // connection that Database.OpenConnection just reopened on the same conn object,
                // and that connection stays open after the method returns.
                Ensure등록일Columns(conn);
                EnsureOrderSeqColumns(conn);
                EnsureMultilingualTables(conn);

                logger.Info("Database synced successfully.");
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown, so the caller still sees that the file copy
                // or the schema step failed.
                logger.Error("Error while syncing database: " + ex.Message);
                throw;
            }
        }

        public void InitDatabase()
        {
            // EnsureCreated builds the full schema only when the database has no tables, and it
            // never alters tables that already exist. So the Ensure steps below run on every call
            // to add what an existing file lacks.
            this.Database.EnsureCreated();
            // The context goes on using its own connection, so it is closed here, not disposed.
            var conn = this.Database.GetDbConnection();
            try
            {
                // The raw commands in the Ensure methods need an open connection.
                conn.Open();
                Ensure등록일Columns(conn);
                EnsureOrderSeqColumns(conn);
                EnsureMultilingualTables(conn); // ← 다국어 테이블 (비파괴적)
            }
            finally
            {
                // Runs even if an Ensure step throws, for example when ALTER TABLE fails, so the
                // connection is always closed before the exception leaves.
                conn.Close();
            }
        }

        /// <summary>
        /// 다국어 테이블 4개가 없는 경우 자동 생성 (CREATE TABLE IF NOT EXISTS)
        /// </summary>
        private void EnsureMultilingualTables(DbConnection connection)
        {
            // With IF NOT EXISTS, a table that already exists is kept as it is, including its data
            // and its columns, even if they differ from this definition. A failure here is only
            // logged by EnsureTable, so the next tables are still attempted.
            EnsureTable(connection, "터울복약안내A4_다국어", @"
                CREATE TABLE IF NOT EXISTS 터울복약안내A4_다국어 (
                    복약안내A4ID INTEGER NOT NULL,
                    언어         TEXT    NOT NULL,
                    복약안내문    TEXT,
                    분류         INTEGER,
                    중요도        REAL,
                    ModifiedBy  TEXT,
                    IsDeleted   BOOLEAN,
                    등록일       TEXT,
                    수정일       TEXT,
                    PRIMARY KEY (복약안내A4ID, 언어)
                );");

            EnsureTable(connection, "터울복약안내A5_다국어", @"
                CREATE TABLE IF NOT EXISTS 터울복약안내A5_다국어 (
                    복약안내A5ID INTEGER NOT NULL,
                    언어         TEXT    NOT NULL,
                    복약안내문    TEXT,
                    분류         INTEGER,
                    중요도        REAL,
                    ModifiedBy  TEXT,
                    IsDeleted   BOOLEAN,
                    등록일       TEXT,
                    수정일       TEXT,
                    PRIMARY KEY (복약안내A5ID, 언어)
                );");

            EnsureTable(connection, "터울약품분류_다국어", @"
                CREATE TABLE IF NOT EXISTS 터울약품분류_다국어 (
                    약품분류ID  INTEGER NOT NULL,
                    언어        TEXT    NOT NULL,
                    약품분류    TEXT,
                    ModifiedBy TEXT,
                    IsDeleted  BOOLEAN,
                    등록일      TEXT,
                    수정일      TEXT,
                    PRIMARY KEY (약품분류ID, 언어)
                );");

            EnsureTable(connection, "터울약효설명_다국어", @"
                CREATE TABLE IF NOT EXISTS 터울약효설명_다국어 (
                    약효설명ID  INTEGER NOT NULL,
                    언어        TEXT    NOT NULL,
                    약효설명    TEXT,
                    ModifiedBy TEXT,
                    IsDeleted  BOOLEAN,
                    등록일      TEXT,
                    수정일      TEXT,
                    PRIMARY KEY (약효설명ID, 언어)
                );");
        }

        /// <summary>
        /// 다국어 테이블에서 등록된 언어 코드 목록을 반환합니다.
        /// </summary>
        public System.Collections.Generic.List<string> GetSupportedLanguageCodes()
        {
            try
            {
                // Only the A4 multilingual table is consulted. Rows whose IsDeleted is null count
                // as not deleted, and null or empty language codes are skipped. Distinct runs in
                // the query, so each code appears once.
                return 터울복약안내A4_다국어
                    .AsNoTracking()
                    .Where(n => (n.IsDeleted == null || n.IsDeleted == false) && n.언어 != null && n.언어 != "")
                    .Select(n => n.언어)
                    .Distinct()
                    .ToList();
            }
            catch (Exception e)
            {
                logger.Warn($"[다국어] 터울복약안내A4_다국어 언어 목록 조회 실패 → 한국어만 노출: {e.Message}");
                // Any failure, such as a file without this table, yields an empty list instead of
                // an exception.
                return new System.Collections.Generic.List<string>();
            }
        }

        /// <summary>
        /// tableName is used only in the log message, because createSql already names its table.
        /// Errors are swallowed after a warning.
        /// </summary>
        private void EnsureTable(DbConnection connection, string tableName, string createSql)
        {
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = createSql;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"EnsureTable({tableName}) failed: {ex.Message}");
            }
        }

        private bool ColumnExists(DbConnection connection, string tableName, string columnName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                    PRAGMA table_info(" + tableName + @");
                ";

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader["name"]?.ToString();
                        // The comparison ignores case, because SQLite treats column names
                        // case-insensitively.
                        if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }

            return false;
        }

        private void EnsureColumn_등록일(DbConnection connection, string tableName)
        {
            // The check comes first because SQLite's ALTER TABLE ADD COLUMN has no IF NOT EXISTS
            // form and fails if the column is already there.
            if (ColumnExists(connection, tableName, "등록일"))
                return;

            using (var command = connection.CreateCommand())
            {
                // The column is added as nullable TEXT, so existing rows get NULL for 등록일.
                command.CommandText = @"
                        ALTER TABLE " + tableName + @"
                        ADD COLUMN 등록일 TEXT;
                    ";
                command.ExecuteNonQuery();
            }
        }

        private void EnsureColumn_OrderSeq(DbConnection connection, string tableName)
        {
            if (ColumnExists(connection, tableName, "OrderSeq"))
                return;

            using (var command = connection.CreateCommand())
            {
                // SQLite requires a default when adding a NOT NULL column, so existing rows
                // receive 0, the same value as the OrderSeq default in the model.
                command.CommandText = @"
                    ALTER TABLE " + tableName + @"
                    ADD COLUMN OrderSeq INTEGER NOT NULL DEFAULT 0;
                ";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the A4 and A5 guidance tables get this column here. Any exception from ALTER TABLE
        /// propagates to the caller.
        /// </summary>
        private void Ensure등록일Columns(DbConnection connection)
        {
            EnsureColumn_등록일(connection, "터울복약안내A4");
            EnsureColumn_등록일(connection, "터울복약안내A5");
        }

        private void EnsureOrderSeqColumns(DbConnection connection)
        {
            // Adds the ordering column that the 터울픽토그램.OrderSeq property maps to.
            EnsureColumn_OrderSeq(connection, "터울픽토그램");
        }
    }
}
