/*
 * Gives EF Core access to the personal SQLite file personal.db in the database folder and keeps
 * its schema usable. InitDatabase, which creates the file if missing, or SyncDatabaseFile, which
 * overwrites it with a downloaded copy, runs first. Both then use raw SQL on the context's own
 * connection to add the pictogram table, the 출력제외 column and the MissingCodeWorkHistories table,
 * any of which an older file may lack. Delta syncs clear tables with the DeleteAll methods, each
 * saving at once, and stage rows with UpsertRangeAsync, which leaves saving to the caller.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using NLog;
using AgentModel.Util;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace AgentModel.Model.DrugInfo.DBContext
{
    public class PersonalDBContext : DbContext
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Computed once, when the type is first used; unlike GetDatabaseConnectionString, it does
        /// not create the folder.
        /// </summary>
        public static readonly string PersonalDBFilePath = Path.Combine(FileUtils.GetDatabaseFolderPath(), "personal.db");

        public virtual DbSet<PharmProductMapping> PharmProductMappings { get; set; }

        // UI 리스팅 관련 DB세트
        public virtual DbSet<낱알식별정보> 낱알식별정보 { get; set; }
        public virtual DbSet<약품부가정보> 약품부가정보 { get; set; }
        public virtual DbSet<약사어드바이스> 약사어드바이스 { get; set; }
        public virtual DbSet<조합> 조합 { get; set; }
        public virtual DbSet<약품부가정보_터울픽토그램> 약품부가정보_터울픽토그램 { get; set; }
        public virtual DbSet<MissingCodeWorkHistory> MissingCodeWorkHistories { get; set; }


        /// <summary>
        /// Uses the SQLite file from GetDatabaseConnectionString, which first creates the folder so
        /// SQLite can create the file there on first open.
        /// </summary>
        public PersonalDBContext() : 
            base(new DbContextOptionsBuilder<PersonalDBContext>().UseSqlite(PersonalDBContext.GetDatabaseConnectionString()).Options)
         {
        }

        public PersonalDBContext(DbContextOptions<PersonalDBContext> options)
            : base(options) { }

        // Under Mono, EF Core 3.1 cannot begin a transaction asynchronously (Mono's DbConnection returns
        // corlib's ValueTask, EF expects the package's), so the save runs synchronously there.
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, System.Threading.CancellationToken cancellationToken = default)
            => Type.GetType("Mono.Runtime") == null ? base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken) : Task.FromResult(SaveChanges(acceptAllChangesOnSuccess));

        /// <summary>
        /// Creates the database folder if it is absent and returns a Data Source string for
        /// personal.db inside it, the same path as PersonalDBFilePath.
        /// </summary>
        public static string GetDatabaseConnectionString()
        {
            var databaseFolderPath = FileUtils.GetDatabaseFolderPath();
            if (!Directory.Exists(databaseFolderPath))
            {
                Directory.CreateDirectory(databaseFolderPath);
            }

            return $"Data Source={Path.Combine(databaseFolderPath, "personal.db")}";
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // 제품 매핑
            modelBuilder.Entity<PharmProductMapping>(b =>
            {
                // Composite key in this order; UpsertRangeAsync reads key values in model order,
                // so FindAsync receives BizNo and then PharmCode.
                b.HasKey(c => new { c.BizNo, c.PharmCode });
            });

            // UI 리스팅용
            modelBuilder.Entity<낱알식별정보>(b =>
            {
                b.HasKey(c => new { c.표준코드, c.약국사업자등록번호 });
            });
            // A second configuration call on the same entity adds to the first one; the index
            // serves lookups by business number alone, which the key, led by 표준코드, doesn't serve.
            modelBuilder.Entity<낱알식별정보>(b =>
            {
                b.HasIndex(c => new { c.약국사업자등록번호 });
            });

            modelBuilder.Entity<약품부가정보>(b =>
            {
                b.HasKey(c => new { c.표준코드, c.약국사업자등록번호 });
            });

            modelBuilder.Entity<조합>(b =>
            {
                b.HasKey(c => new { c.어드바이스_일련번호, c.조합순번, c.표준코드 });
            });

            modelBuilder.Entity<약품부가정보_터울픽토그램>(b =>
            {
                // Must match the PRIMARY KEY in EnsureDrugAdditionalPictogramTable, because a
                // database file can get this table from that raw SQL instead of from
                // EnsureCreated.
                b.HasKey(c => new { c.표준코드, c.약국사업자등록번호, c.픽토그램Code });
            });

            modelBuilder.Entity<MissingCodeWorkHistory>(b =>
            {
                b.HasKey(h => h.Id);

                // Uses the same columns as the index that EnsureMissingCodeWorkTables creates by
                // raw SQL, so both ways of building the schema agree.
                b.HasIndex(h => new { h.BizNo, h.OriginalDrugName, h.WorkType });
            });

        }

        /// <summary>
        /// Replaces the whole database file with the downloaded one, then adds tables and columns
        /// the downloaded file may lack. Failures are logged and rethrown to the caller.
        /// </summary>
        public void SyncDatabaseFile(string newDBFilePath)
        {
            try
            {
                // 1. DB 파일 경로 추출
                var dbPath = this.Database.GetDbConnection().DataSource;

                // 2. DB 연결 해제
                var conn = this.Database.GetDbConnection();
                // Closed first, so the copy happens with no open connection from this context.
                if (conn.State != System.Data.ConnectionState.Closed)
                {
                    conn.Close();
                }

                // dbPath comes from the connection's DataSource, which is the personal.db path; a
                // missing source file makes File.Copy throw, and the catch logs and rethrows that.
                File.Copy(newDBFilePath, dbPath, overwrite: true);

                // 5. 연결 재오픈
                conn.Open();

                // 신규 테이블 확인 및 생성
                EnsureDrugAdditionalPictogramTable(conn);
                EnsureColumn(conn,"약품부가정보", "출력제외 BOOLEAN DEFAULT FALSE");
                EnsureMissingCodeWorkTables(conn);

                logger.Info("Database synced successfully.");
            }
            catch (Exception ex)
            {
                logger.Error("Error while syncing database: " + ex.Message);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        // 새로 추가된 DB스키마 컬럼을 처리하는 메서드
        public void InitDatabase()
        {
            // EnsureCreated builds the model's schema only when the database doesn't exist yet and
            // leaves an existing file as it is, which is why the Ensure steps below run.
            Database.EnsureCreated();
            // The context goes on using its own connection, so it is closed here, not disposed.
            var conn = Database.GetDbConnection();
            try
            {
                // The raw commands in the Ensure helpers run on this connection and need it open.
                conn.Open();

                // 신규 테이블 확인 및 생성
                EnsureDrugAdditionalPictogramTable(conn);
                EnsureColumn(conn, "약품부가정보", "출력제외 BOOLEAN DEFAULT FALSE");
                EnsureMissingCodeWorkTables(conn);
            }
            finally
            {
                // Closes the connection whether or not a step threw.
                conn.Close();
            }
        }

        // SyncDatabase 시 사용되는 공통메서드
        public async Task UpsertRangeAsync<T>(DbSet<T> dbSet, IEnumerable<T> entities) where T : class
        {
            // T must be an entity of this model with a primary key; for any other type
            // FindEntityType returns null and the chained call throws.
            var key = Model.FindEntityType(typeof(T)).FindPrimaryKey().Properties;

            foreach (var entity in entities)
            {
                // Reads key values by CLR property name in key order; for 낱알식별정보, for example, it
                // builds [표준코드, 약국사업자등록번호] from the entity.
                var keyValues = key.Select(p => typeof(T).GetProperty(p.Name).GetValue(entity)).ToArray();
                // FindAsync returns an instance the context already tracks before it queries the
                // database.
                var existing = await dbSet.FindAsync(keyValues);

                if (existing == null)
                {
                    await dbSet.AddAsync(entity);
                }
                else
                {
                    var entry = Entry(existing);
                    // The loaded instance is detached so that the incoming instance with the same
                    // key can be attached, since EF Core refuses to track two instances with one
                    // key.
                    entry.State = EntityState.Detached;

                    dbSet.Attach(entity);
                    // Modified marks every property as changed, so the later save overwrites all
                    // columns of the row with the incoming values, nulls included; nothing is
                    // saved here.
                    Entry(entity).State = EntityState.Modified;
                }
            }
        }

        // DeltaSync 시 사용하는 Clear메서드
        public async Task DeleteAllPillInfoAsync()
        {
            try
            {
                // Loads every row into the change tracker, marks them all Deleted and removes them
                // in one SaveChangesAsync call.
                var list = await 낱알식별정보.ToListAsync();
                if (list.Count == 0) return;

                낱알식별정보.RemoveRange(list);
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Logs the exception and rethrows it, so callers still see the failure; the other
                // DeleteAll methods follow this same pattern.
                logger.Error(ex, "Error while deleting all 낱알식별정보");
                throw;
            }
        }

        public async Task DeleteAllDrugAdditionalAsync()
        {
            try
            {
                var list = await 약품부가정보.ToListAsync();
                if (list.Count == 0) return;

                약품부가정보.RemoveRange(list);
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while deleting all 약품부가정보");
                throw;
            }
        }

        /// <summary>Personal 삭제전용(...Entities.Personal.Web.Dto.Cloud.NPSDto.DeltaDownloadDto에 삭제리스트 포함)</summary>
        public async Task DeletePictogramsByKeysAsync(IEnumerable<약품부가정보_터울픽토그램> pictograms)
        {
            // Null input does nothing; unlike the DeleteAll methods, this method has no catch, so
            // errors reach the caller without being logged.
            if (pictograms == null)
                return;

            // Deletion matches 표준코드, business number and 픽토그램Code, so only the listed
            // pictograms are removed.
            var keys = new HashSet<(string 표준코드, string 약국사업자등록번호, string 픽토그램Code)>(
                pictograms
                    .Where(p => p.표준코드 != null && p.약국사업자등록번호 != null)
                    .Select(p => (p.표준코드, p.약국사업자등록번호, p.픽토그램Code))
                    .Distinct());

            // If every entry lacked 표준코드 or 약국사업자등록번호, nothing is removed and no save happens.
            if (keys.Count == 0)
                return;

            // AsEnumerable moves the filter into memory: every pictogram row is loaded and checked
            // against the key set.
            var toRemove = 약품부가정보_터울픽토그램.AsEnumerable()
                .Where(p => keys.Contains((p.표준코드, p.약국사업자등록번호, p.픽토그램Code)));

            // The deferred query runs here, when RemoveRange enumerates it; if no row matches, the
            // save that follows writes nothing.
            약품부가정보_터울픽토그램.RemoveRange(toRemove);
            await SaveChangesAsync();
        }

        /// <summary>Personal 저장전용(...Entities.Personal.Web.Dto.Cloud.NPSDto.DeltaDownloadDto에 전체리스트 포함)</summary>
        public async Task DeleteAllPictogramsAsync()
        {
            try
            {
                var list = await 약품부가정보_터울픽토그램.ToListAsync();
                if (list.Count == 0) return;

                약품부가정보_터울픽토그램.RemoveRange(list);
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while deleting all 약품부가정보_터울픽토그램");
                throw;
            }
        }

        public async Task DeleteAllProductMappingAsync()
        {
            try
            {
                // No filter is applied, so the mappings of every business number are cleared, not
                // only one user's.
                var list = await PharmProductMappings.ToListAsync();
                if (list.Count == 0) return;

                PharmProductMappings.RemoveRange(list);
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while deleting all PharmProductMappings");
                throw;
            }
        }

        public async Task DeleteAllPharmacistAdvicesAsync()
        {
            try
            {
                // Rows whose 조합명 is DefaultAdviceKey are kept; EF Core's null handling makes the
                // != also match rows with a null 조합명, so those rows are deleted.
                var list = await 약사어드바이스.Where(adv => adv.조합명 != "DefaultAdviceKey")
                                        .ToListAsync();
                if (list.Count == 0) return;

                약사어드바이스.RemoveRange(list);
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while deleting all 약사어드바이스");
                throw;
            }
        }

        public async Task DeleteAllCombinationsAsync()
        {
            try
            {
                var list = await 조합.ToListAsync();
                if (list.Count == 0) return;

                조합.RemoveRange(list);
                await SaveChangesAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while deleting all 조합");
                throw;
            }
        }

        // 범용 테이블 보장 메서드
        private void EnsureTable(
            System.Data.Common.DbConnection conn,
            string tableName,
            string tableSchemaSql)
        {
            // The table name and column text become part of the SQL text as given; IF NOT EXISTS
            // makes reruns do nothing and leaves an existing table's columns unchanged, so added
            // columns go through EnsureColumn.
            using (var cmd = conn.CreateCommand())
            {
                // CREATE IF NOT EXISTS SQL
                cmd.CommandText =
                    $@"
                CREATE TABLE IF NOT EXISTS {tableName}
                (
                    {tableSchemaSql}
                );
            ";

                cmd.ExecuteNonQuery();
                logger.Info($"Ensured table {tableName}.");
            }
        }

        private void EnsureColumn(
            System.Data.Common.DbConnection conn,
            string tableName,
            string columnDefinition)
        {
            if (conn is null) throw new ArgumentNullException(nameof(conn));
            if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentException("Table name is required.", nameof(tableName));
            if (string.IsNullOrWhiteSpace(columnDefinition)) throw new ArgumentException("Column definition is required.", nameof(columnDefinition));

            // naive identifier check
            if (!System.Text.RegularExpressions.Regex.IsMatch(tableName, @"^[\w가-힣]+$"))
                throw new ArgumentException("Invalid table name.", nameof(tableName));
            // extract column name: first token, remove surrounding quotes if present
            var tokens = columnDefinition.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) throw new ArgumentException("Invalid column definition.", nameof(columnDefinition));
            // The column name is the definition's first whitespace-separated token, for example
            // 출력제외 from 출력제외 BOOLEAN DEFAULT FALSE.
            var rawColName = tokens[0];

            // exists check using PRAGMA table_info (case-insensitive)
            using (var checkCmd = conn.CreateCommand())
            {
                checkCmd.CommandText = $"PRAGMA table_info(\"{tableName}\");";
                using (var reader = checkCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader["name"]?.ToString();
                        // The names are compared ignoring case, so a column spelled in another
                        // case counts as present and the method returns without altering the
                        // table.
                        if (string.Equals(name, rawColName, StringComparison.OrdinalIgnoreCase))
                        {
                            logger.Info($"Column already exists in {tableName}: {rawColName}");
                            return;
                        }
                    }
                }
            }

            // ALTER TABLE (use user's definition verbatim)
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    $@"
                    ALTER TABLE ""{tableName}""
                    ADD COLUMN {columnDefinition};
                ";
                // SQLite fills the new column with its DEFAULT for rows already in the table.
                cmd.ExecuteNonQuery();
            }

            logger.Info($"Added column to {tableName}: {columnDefinition}");
        }

        private void EnsureDrugAdditionalPictogramTable(
            System.Data.Common.DbConnection conn
            )
        {
            // Creates the table only if it is absent; the metadata columns are nullable, so rows
            // inserted without them are accepted.
            EnsureTable(
               conn,
               "약품부가정보_터울픽토그램",
               @"
                    표준코드                TEXT    NOT NULL,
                    약국사업자등록번호      TEXT    NOT NULL,
                    픽토그램Code            TEXT    NOT NULL,

                    등록일                  TEXT    NULL,
                    modifyAt                TEXT    NULL,
                    modifyUser              TEXT    NULL,
                    modifyUserType          INTEGER NULL,
                    modifyUserIPAddress     TEXT    NULL,

                    PRIMARY KEY (표준코드, 약국사업자등록번호, 픽토그램Code)
                "
           );
        }

        // 새로 추가된 테이블을 처리하는 메서드
        private void EnsureMissingCodeWorkTables(System.Data.Common.DbConnection conn)
        {
            // The connection must already be open, which both callers ensure; the state is logged
            // to show it.
            logger.Info("EnsureMissingCodeWorkTables: start (conn.State={0})", conn.State);

            // Id INTEGER PRIMARY KEY becomes SQLite's rowid alias, so an insert without an Id gets
            // one assigned.
            EnsureTable(
                conn,
                "MissingCodeWorkHistories",
                @"
                    Id                  INTEGER NOT NULL PRIMARY KEY,
                    MissingCodeWorkId   INTEGER NOT NULL,
                    WorkType            INTEGER NOT NULL,
                    BizNo               TEXT    NULL,
                    EdiCode             TEXT    NULL,
                    ProductCode         TEXT    NULL,
                    CreationDateTime    TEXT    NULL,
                    OriginalDrugName    TEXT    NULL
                "
             );

            // 인덱스 생성
            using (var cmd = conn.CreateCommand())
            {
                // IF NOT EXISTS lets this run on every start; the name and columns follow EF
                // Core's IX_Table_Columns convention for the HasIndex in OnModelCreating.
                cmd.CommandText = @"CREATE INDEX IF NOT EXISTS
                    IX_MissingCodeWorkHistories_BizNo_OriginalDrugName_WorkType
                    ON MissingCodeWorkHistories (BizNo, OriginalDrugName, WorkType);";
                cmd.ExecuteNonQuery();
            }

            logger.Info("EnsureMissingCodeWorkTables: done");
        }
    }   
}
