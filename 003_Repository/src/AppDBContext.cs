/*
 * Keeps the app's SQLite database: five entity sets with their keys, the location of the database
 * file, and a hand-written schema upgrade run at startup. A context built without options, or with
 * options that name no provider, uses the path from GetDatabaseConnectionString. InitDatabase
 * drives all schema work. It lets EF create a missing database, then opens the context's
 * connection and runs the migration steps in a fixed order over that one connection, closing it at
 * the end. Each step checks the current schema first, so running it again changes nothing.
 */
using System;
using System.IO;

using AgentModel.Model.AppDatabase;
using AgentModel.Util;

using Microsoft.EntityFrameworkCore;

namespace Repository;

public class AppDBContext : DbContext
{
    public virtual DbSet<DrugInfoSynchronize> DrugInfoSynchronize { get; set; }
    public virtual DbSet<PersonalSynchronize> PersonalSynchronize { get; set; }
    public virtual DbSet<CachedPillImageBlob> CachedPillImageBlob { get; set; }
    public virtual DbSet<PersonalDeltaChangeLog> PersonalDeltaChangeLog { get; set; }
    public virtual DbSet<PrintRequestSyncLog> PrintRequestSyncLog { get; set; }

    /// <summary>
    /// Used when options come from outside; for example, the CachedPillImageBlobRepository factory
    /// passes a SQLite connection string taken from an existing context.
    /// </summary>
    public AppDBContext(
        DbContextOptions<AppDBContext> options
    ) : base(options)
    {
    }
    
    // 옵션 없이 생성하면 기본 앱 DB 연결 문자열을 사용
    public AppDBContext() : base(new DbContextOptionsBuilder<AppDBContext>().UseSqlite(GetDatabaseConnectionString()).Options)
    {
        
    }
    
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Both constructors already pass SQLite options, so this fallback only applies when the
        // options given to the first constructor name no provider.
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlite(GetDatabaseConnectionString());
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Keys are set explicitly. DrugInfoSynchronize is keyed by its Sha1Hash text and
        // CachedPillImageBlob by ProductCode, so Find and Update on those sets match on these
        // values; the other three sets use Id.
        modelBuilder.Entity<DrugInfoSynchronize>().HasKey(c => new {c.Sha1Hash});
        modelBuilder.Entity<PersonalSynchronize>().HasKey(c => new { c.Id });
        modelBuilder.Entity<CachedPillImageBlob>().HasKey(c => new { c.ProductCode });
        modelBuilder.Entity<PersonalDeltaChangeLog>().HasKey(c => new { c.Id });
        modelBuilder.Entity<PrintRequestSyncLog>().HasKey(c => new { c.Id });
    }

    /// <summary>
    /// A non-empty APP_DB_PATH is used as it is, with no folder created: APP_DB_PATH=e2e.db yields
    /// "Data Source=e2e.db". An unset or empty variable falls through to a fixed file name inside
    /// the folder from FileUtils.GetDatabaseFolderPath.
    /// </summary>
    public static string GetDatabaseConnectionString()
    {
        // E2E/test 실행 시 별도 DB 경로 (APP_DB_PATH). 운영에선 설정 시 격리 파일, 미설정 시 기본 앱 DB.
        var overridePath = Environment.GetEnvironmentVariable("APP_DB_PATH");
        if (!string.IsNullOrEmpty(overridePath))
            return $"Data Source={overridePath}";

        var databaseFolderPath = FileUtils.GetDatabaseFolderPath();

        // SQLite can create a missing database file but not its parent folder, so the folder is
        // made first; CreateDirectory also builds any missing parent folders.
        if (!Directory.Exists(databaseFolderPath))
        {
            Directory.CreateDirectory(databaseFolderPath);
        }

        var databasePath = Path.Combine(databaseFolderPath, "BeltaDexApp.db");

        return $"Data Source={databasePath}";
    }


    /// <summary>
    /// Must run before the tables are used. EnsureCreated builds the model's tables only when no
    /// database exists and does nothing on an existing file, so tables and columns added later come
    /// only from the steps below.
    /// </summary>
    public void InitDatabase()
    {
        Database.EnsureCreated();

        // The context goes on using its own connection, so it is closed here, not disposed.
        var connection = Database.GetDbConnection();
        try
        {
            // Opening the connection here keeps it open across every step, instead of EF opening
            // and closing it for each command.
            connection.Open();
            // Order matters. Each table is created before any step that alters or indexes it, and
            // PersonalSynchronize is rebuilt before UserBizNo is checked, so the rebuilt table,
            // which already has that column, is left alone.
            Migrate_AddNewTable_DrugInfoSynchronize(connection);
            // Creates the Sha1Hash-keyed form only if the table is missing.
            // Migrate_PersonalSynchronize then drops any table lacking Id, so on a database
            // without the table both steps run and the Id-keyed shape is what remains.
            Migrate_AddNewTable_PersonalSynchronize(connection);
            Migrate_AddNewTable_CachedPillImageBlobs(connection);
            Migrate_AddColumn_Reason_To_CachedPillImageBlobs(connection);
            Migrate_AddNewTable_PersonalDeltaChangeLogs(connection);
            Migrate_AddNewTable_PrintRequestSyncLogs(connection);
            Migrate_AddIndex_CachedPillImageBlobs_ProductCode(connection);
            Migrate_PersonalSynchronize(connection);
            Migrate_AddUserBizNo_ToPersonalTables(connection);
            Migrate_AddDrugPictogramCount_ToPersonalDeltaChangeLogs(connection);
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS does nothing when the table exists, even if its columns differ
    /// from this text, so column changes need their own step.
    /// </summary>
    private void Migrate_AddNewTable_DrugInfoSynchronize(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS DrugInfoSynchronize (
                    Sha1Hash TEXT PRIMARY KEY,
                    LatestVersion TEXT,
                    CdnFileUrl TEXT,
                    LastFileUpdated TEXT NOT NULL,
                    IsZipCompress INTEGER NOT NULL,
                    SynchronizedTime TEXT NOT NULL,
                    FileStatus INTEGER NOT NULL
                )";
        command.ExecuteNonQuery();
    }

    private void Migrate_AddNewTable_PersonalSynchronize(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS PersonalSynchronize (
                    Sha1Hash TEXT PRIMARY KEY,
                    LastFileUpdated TEXT NOT NULL,
                    SynchronizedTime TEXT NOT NULL,
                    FileStatus INTEGER NOT NULL
                )";
        command.ExecuteNonQuery();
    }

    private void Migrate_AddNewTable_CachedPillImageBlobs(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS CachedPillImageBlobs (
                    ProductCode TEXT PRIMARY KEY,
                    CreationDateTime TEXT NOT NULL,
                    ModificationDateTime TEXT NOT NULL,
                    Base64Blob BLOB,
                    Extension TEXT,
                    ETAG TEXT
                )";
        command.ExecuteNonQuery();
    }

    private void Migrate_AddColumn_Reason_To_CachedPillImageBlobs(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(CachedPillImageBlobs);";
        using (var reader = command.ExecuteReader())
        {
            bool hasReason = false;
            while (reader.Read())
            {
                if (string.Equals(reader["name"].ToString(), "Reason", StringComparison.OrdinalIgnoreCase))
                {
                    hasReason = true;
                    break;
                }
            }
            if (!hasReason)
            {
                // The open reader has to be closed before the same command gets new text and runs
                // again; the using block then disposes a reader that is already closed.
                reader.Close();
                command.CommandText = @"
                            ALTER TABLE CachedPillImageBlobs
                            ADD COLUMN Reason TEXT;
                        ";
                command.ExecuteNonQuery();
            }
        }
    }

    private void Migrate_AddNewTable_PersonalDeltaChangeLogs(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS PersonalDeltaChangeLogs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PharmProductMappingCount INTEGER NOT NULL DEFAULT 0,
                    PillInfoCount INTEGER NOT NULL DEFAULT 0,
                    DrugAdditionalCount INTEGER NOT NULL DEFAULT 0,
                    PharmacistAdviceCount INTEGER NOT NULL DEFAULT 0,
                    CombinationCount INTEGER NOT NULL DEFAULT 0,
                    SyncedAt TEXT NOT NULL
                )";
        command.ExecuteNonQuery();
    }

    private void Migrate_AddNewTable_PrintRequestSyncLogs(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
                CREATE TABLE IF NOT EXISTS PrintRequestSyncLogs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    RequestId INTEGER,
                    RequestJson TEXT,
                    Status INTEGER NOT NULL,
                    ErrorReason TEXT,
                    ReceivedDate TEXT NOT NULL,
                    SyncedDate TEXT,
                    RetryCount INTEGER NOT NULL DEFAULT 0
                )";
        command.ExecuteNonQuery();
    }

    private void Migrate_AddIndex_CachedPillImageBlobs_ProductCode(System.Data.Common.DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
                    CREATE UNIQUE INDEX IF NOT EXISTS IX_CachedPillImageBlobs_ProductCode
                    ON CachedPillImageBlobs (ProductCode);
                ";
        command.ExecuteNonQuery();
    }

    private void Migrate_PersonalSynchronize(System.Data.Common.DbConnection connection)
    {
        // ensure the connection is open
        if (connection.State != System.Data.ConnectionState.Open)
            connection.Open();

        System.Data.Common.DbTransaction? transaction = null;
        try
        {
            transaction = connection.BeginTransaction();

            // 1) check Id column exists, if exists, nothing to do
            bool hasIdColumn = false;
            using (var pragInfo = connection.CreateCommand())
            {
                pragInfo.Transaction = transaction;
                pragInfo.CommandText = "PRAGMA table_info(PersonalSynchronize);";
                using var reader = pragInfo.ExecuteReader();
                while (reader.Read())
                {
                    var colName = reader["name"].ToString();
                    if (string.Compare(colName, "Id", true) == 0)
                    {
                        hasIdColumn = true;
                        break;
                    }
                }
            }

            if (hasIdColumn)
            {
                // already new schema
                transaction.Commit();
                return;
            }

            // 2) old schema: drop the table and recreate it with the new schema (Id auto increment)
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            cmd.CommandText = "DROP TABLE IF EXISTS PersonalSynchronize;";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "CREATE TABLE PersonalSynchronize (Id INTEGER PRIMARY KEY AUTOINCREMENT, Sha1Hash TEXT, LastFileUpdated TEXT NOT NULL, SynchronizedTime TEXT NOT NULL, FileStatus INTEGER NOT NULL, UserBizNo TEXT);";
            cmd.ExecuteNonQuery();

            transaction.Commit();
        }
        catch
        {
            transaction?.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns true if the column exists on the table; otherwise false.
    /// </summary>
    private bool ColumnExists(System.Data.Common.DbConnection connection, string tableName, string columnName)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $@"
                    PRAGMA table_info({tableName});
                ";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader["name"]?.ToString(), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// If the table doesn't have UserBizNo, ALTER TABLE to add a nullable TEXT column.
    /// </summary>
    private void EnsureColumn_UserBizNo(System.Data.Common.DbConnection connection, string tableName)
    {
        // Skipping an existing column makes the step repeatable, since ADD COLUMN fails if the
        // column is already there.
        if (ColumnExists(connection, tableName, "UserBizNo")) return;
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $@"
                    ALTER TABLE {tableName}
                    ADD COLUMN UserBizNo TEXT;
                ";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ensure UserBizNo column exists on PersonalDeltaChangeLogs and PersonalSynchronize.
    /// </summary>
    private void Migrate_AddUserBizNo_ToPersonalTables(System.Data.Common.DbConnection connection)
    {
        EnsureColumn_UserBizNo(connection, "PersonalDeltaChangeLogs");
        EnsureColumn_UserBizNo(connection, "PersonalSynchronize");
    }

    /// <summary>
    /// Ensure DrugPictogramCount INTEGER NOT NULL DEFAULT 0 column exists on PersonalDeltaChangeLogs.
    /// </summary>
    private void Migrate_AddDrugPictogramCount_ToPersonalDeltaChangeLogs(System.Data.Common.DbConnection connection)
    {
        // SQLite accepts an added NOT NULL column only when it has a non-null default; existing
        // rows then read as 0.
        if (ColumnExists(connection, "PersonalDeltaChangeLogs", "DrugPictogramCount")) return;
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $@"
                    ALTER TABLE PersonalDeltaChangeLogs
                    ADD COLUMN DrugPictogramCount INTEGER NOT NULL DEFAULT 0;
                ";
        cmd.ExecuteNonQuery();
    }
}
