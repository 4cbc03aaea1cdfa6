/*
 * Maps the PushPush entities onto a SQLite file named pushpush.db and declares their indexes.
 * Callers either pass options in or use the parameterless constructor, which builds the connection
 * string itself. InitDatabase runs EnsureCreated and then replays the model's create script with
 * IF NOT EXISTS, so an older database file also gets tables and indexes added to the model later.
 * OnModelCreating stores every decimal as a double.
 */
namespace AgentModel.Model.PushPush
{
    using Microsoft.EntityFrameworkCore;
    using System;
    using System.IO;

    public class PushPushLocalDBContext : DbContext
    {

        /// <summary>
        /// Uses the options exactly as the caller supplies them; the default path is not used here.
        /// </summary>
        public PushPushLocalDBContext(DbContextOptions<PushPushLocalDBContext> options) : base(options) { }

        /// <summary>
        /// Building this constructor's arguments calls GetDatabaseConnectionString, so the database
        /// folder is created whenever a context is constructed this way.
        /// </summary>
        public PushPushLocalDBContext() : base(new DbContextOptionsBuilder<PushPushLocalDBContext>().UseSqlite(GetDatabaseConnectionString()).Options) { }

        public virtual DbSet<LocalCertificate> LocalCertificates { get; set; }
        public virtual DbSet<RawWarehousing> RawWarehousings { get; set; }
        public virtual DbSet<PharmacyClaimProgress> ClaimProgresses { get; set; }
        public virtual DbSet<PharmacyClaimReturn> ClaimReturns { get; set; }
        public virtual DbSet<PharmacyClaimUnpayable> ClaimUnpayables { get; set; }
        public virtual DbSet<PharmacyClaimUnclaimedSnapshot> ClaimUnclaimedSnapshots { get; set; }
        public virtual DbSet<CollectSchedule> CollectSchedules { get; set; }
        public virtual DbSet<SyncState> SyncStates { get; set; }
        public virtual DbSet<DataConsent> DataConsents { get; set; }
        public virtual DbSet<DataConsentHistory> DataConsentHistories { get; set; }

        /// <summary>
        /// The order matters. On a new file, EnsureCreated builds everything and the replayed
        /// statements do nothing. On an existing file, EnsureCreated does nothing and the replay
        /// adds the missing tables and indexes.
        /// </summary>
        public void InitDatabase()
        {
            Database.EnsureCreated();
            CreateMissingTables();
        }

        /// <summary>
        /// EnsureCreated 只會建立全新的 DB，已存在的 DB 不會補建新 Table。
        /// 這裡透過 GenerateCreateScript() 產生 SQL，再逐條套用
        ///   CREATE TABLE    → 加 IF NOT EXISTS（冪等安全）
        ///   CREATE INDEX    → 加 IF NOT EXISTS（冪等安全）
        ///   CREATE UNIQUE INDEX → 加 IF NOT EXISTS
        ///   裸 INSERT       → 跳過（種子資料，EnsureCreated 已處理）
        /// </summary>
        private void CreateMissingTables()
        {
            // The try wraps the whole loop, so an exception stops the remaining statements and is
            // silently swallowed.
            try
            {
                var script = Database.GenerateCreateScript();
                // Splitting on ';' assumes no statement contains a semicolon inside its own text.
                var statements = script.Split(';');

                foreach (var raw in statements)
                {
                    var stmt = raw.Trim();
                    if (string.IsNullOrEmpty(stmt))
                        continue;

                    // Only CREATE TABLE and CREATE INDEX statements survive; anything else comes
                    // back null and is skipped.
                    var safe = InjectIfNotExists(stmt);
                    if (safe == null)
                        continue;

                    // Tables that already exist are left untouched, so columns added to an entity
                    // later are not added by this step.
                    Database.ExecuteSqlRaw(safe);
                }
            }
            catch (Exception) { /* 忽略，不影響主流程 */ }
        }

        /// <summary>
        /// 將 CREATE TABLE / CREATE INDEX / CREATE UNIQUE INDEX 加上 IF NOT EXISTS，
        /// 其餘語句（裸 INSERT、PRAGMA 等）回傳 null 跳過。
        /// </summary>
        private static string InjectIfNotExists(string sql)
        {
            // The prefix match ignores case, but the text put back is uppercase, and the substring
            // lengths still line up. For example, CREATE TABLE "ClaimReturns" (...) becomes CREATE
            // TABLE IF NOT EXISTS "ClaimReturns" (...).
            if (sql.StartsWith("CREATE TABLE ", StringComparison.OrdinalIgnoreCase))
                return "CREATE TABLE IF NOT EXISTS " + sql.Substring("CREATE TABLE ".Length);

            if (sql.StartsWith("CREATE UNIQUE INDEX ", StringComparison.OrdinalIgnoreCase))
                return "CREATE UNIQUE INDEX IF NOT EXISTS " + sql.Substring("CREATE UNIQUE INDEX ".Length);

            if (sql.StartsWith("CREATE INDEX ", StringComparison.OrdinalIgnoreCase))
                return "CREATE INDEX IF NOT EXISTS " + sql.Substring("CREATE INDEX ".Length);

            // INSERT INTO 種子語句 / PRAGMA 等 → 交給 EnsureCreated 處理，跳過
            return null;
        }

        /// <summary>
        /// Returns "Data Source=" followed by the full path to pushpush.db inside the folder from
        /// FileUtils, creating that folder first if it is missing.
        /// </summary>
        public static string GetDatabaseConnectionString()
        {
            var dbFolder = AgentModel.Util.FileUtils.GetDatabaseFolderPath();
            if (!Directory.Exists(dbFolder))
                Directory.CreateDirectory(dbFolder); // 確保目錄存在


            string dbPath = Path.Combine(dbFolder, "pushpush.db");
            return $"Data Source={dbPath}";
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // SQLite 不支援 decimal SUM/骎聚運算（EF Core 會把 decimal 存成 TEXT，導致 SUM 出錯）
            // 透過 ValueConverter 將 decimal 自動轉成 double（REAL）儲存，讀取時轉回 decimal
            var decimalToDoubleConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<decimal, double>(
                v => (double)v,
                v => (decimal)v);

            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                var properties = entityType.GetProperties();
                foreach (var p in properties)
                {
                    // Only properties whose type is exactly decimal match here; a decimal?
                    // property would keep its default mapping.
                    if (p.ClrType == typeof(decimal))
                    {
                        p.SetValueConverter(decimalToDoubleConverter);
                    }
                }
            }

            // ===== LocalCertificate =====
            modelBuilder.Entity<LocalCertificate>(b =>
            {
                b.HasIndex(x => x.InstitutionNo).IsUnique();
            });

            // ===== RawWarehousing =====
            modelBuilder.Entity<RawWarehousing>(b =>
            {
                // MD5 is part of the unique key, so the same receipt line with changed content
                // gets a new row instead of a constraint error.
                b.HasIndex(x => new {
                    x.InstitutionNo,
                    x.SupplierBizNo,
                    x.ReceiptNo,
                    x.Seq,
                    x.MD5
                }).IsUnique();
                b.HasIndex(x => new { x.InstitutionNo, x.SupplyDate });
                b.HasIndex(x => x.SyncedAt);
            });
            modelBuilder.Entity<PharmacyClaimProgress>(b =>
            {
                // ReceiptNo alone is not unique; the same receipt can appear once per BillSeqNo
                // and ReviewRound pair.
                b.HasIndex(x => new { x.InstitutionNo, x.ReceiptNo, x.BillSeqNo, x.ReviewRound }).IsUnique();
                b.HasIndex(x => x.SyncedAt);
            });

            modelBuilder.Entity<PharmacyClaimReturn>(b =>
            {
                b.HasIndex(x => new { x.InstitutionNo, x.ReceiptNo, x.ReasonCode }).IsUnique();
                b.HasIndex(x => x.SyncedAt);
            });

            modelBuilder.Entity<PharmacyClaimUnpayable>(b =>
            {
                b.HasIndex(x => new { x.InstitutionNo, x.ReceiptNo, x.StatementSeq, x.ReasonCode }).IsUnique();
                b.HasIndex(x => x.SyncedAt);
            });

            modelBuilder.Entity<PharmacyClaimUnclaimedSnapshot>(b =>
            {
                // Not unique, so repeated queries each keep their own snapshot.
                b.HasIndex(x => new { x.InstitutionNo, x.QueriedDateTime });
                b.HasIndex(x => x.SyncedAt);
            });

            // ===== CollectSchedule =====
            modelBuilder.Entity<CollectSchedule>(b =>
            {
                // Non-unique, so one institution can have several schedules.
                b.HasIndex(x => x.InstitutionNo);
                b.HasIndex(x => x.SyncedAt);
            });

            // ===== DataConsent =====
            modelBuilder.Entity<DataConsent>(b =>
            {
                // 每檔機構 + 同意類型只會有一筆（覆寫時更新既有筆）
                b.HasIndex(x => new { x.InstitutionNo, x.ConsentType }).IsUnique();
                b.HasIndex(x => x.SyncedAt);
            });

            // ===== DataConsentHistory =====
            modelBuilder.Entity<DataConsentHistory>(b =>
            {
                // Non-unique, so the same consent type can record many events for one institution.
                b.HasIndex(x => new { x.InstitutionNo, x.ConsentType, x.OccurredAt });
                b.HasIndex(x => x.SyncedAt);
            });

            // Called last, after the custom converters and indexes are configured.
            base.OnModelCreating(modelBuilder);
        }
    }
}
