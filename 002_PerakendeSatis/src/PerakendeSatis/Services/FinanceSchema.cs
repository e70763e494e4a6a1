/*
 * Adds nullable columns for USD pricing and per-sale cost data to three existing SQLite tables
 * outside the normal migration run, and then marks the matching migration as applied.
 * BackupBeforeUpgrade copies the whole database to a timestamped file, but only when the Urunler
 * table exists and at least one listed column is still missing, so it only has something to save
 * before Ensure runs. Ensure adds every missing column inside one transaction.
 * ReconcileAppliedMigration writes the history row only once all columns exist. Each method opens
 * the shared connection only if it was closed, and closes it only in that case.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;

namespace PerakendeSatis.Services;

public static class FinanceSchema
{
    /// <summary>
    /// Written to the EF history table so the migration runner treats these columns as already
    /// created.
    /// </summary>
    public const string MigrationId = "20261130000100_AddUsdPricingAndSaleCosts";
    /// <summary>
    /// Each entry becomes one ALTER TABLE ADD COLUMN, and it is also the list every completeness
    /// check walks.
    /// </summary>
    public static readonly (string Table, string Column, string Type)[] Columns =
    {
        ("Urunler", "FiyatParaBirimi", "TEXT"), ("Urunler", "UsdAlisFiyat", "TEXT"), ("Urunler", "UsdSatisFiyat", "TEXT"),
        ("Satislar", "Kaynak", "TEXT"), ("Satislar", "ServisId", "INTEGER"),
        ("SatisKalemleri", "BirimMaliyet", "TEXT"), ("SatisKalemleri", "UsdAlisFiyat", "TEXT"), ("SatisKalemleri", "UsdSatisFiyat", "TEXT"), ("SatisKalemleri", "UygulananUsdKur", "TEXT"), ("SatisKalemleri", "KurTarihi", "TEXT")
    };
    public static void BackupBeforeUpgrade(AppDbContext db, string root)
    {
        // The flag records whether this method opened the connection, so the finally block leaves
        // an already open EF connection open.
        var connection = (SqliteConnection)db.Database.GetDbConnection(); bool opened = connection.State != System.Data.ConnectionState.Open;
        if (opened) connection.Open();
        try
        {
            using var check = connection.CreateCommand(); check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Urunler'";
            // A missing Urunler table means there is no old schema to protect, and a complete
            // column set means the upgrade is already done; both skip the backup.
            if (Convert.ToInt32(check.ExecuteScalar()) == 0 || Columns.All(field => HasColumn(connection, field.Table, field.Column))) return;
            var directory = Path.Combine(root, "schema-backups"); Directory.CreateDirectory(directory);
            // The UTC timestamp down to milliseconds keeps file names distinct across runs and
            // sortable.
            var path = Path.Combine(directory, $"before-finance-{DateTime.UtcNow:yyyyMMddHHmmssfff}.db");
            // Pooling=False releases the backup file when the target is disposed, and
            // BackupDatabase copies the live database page by page.
            using var target = new SqliteConnection($"Data Source={path};Pooling=False"); target.Open(); connection.BackupDatabase(target);
        }
        finally { if (opened) connection.Close(); }
    }
    public static void Ensure(AppDbContext db)
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection(); bool opened = connection.State != System.Data.ConnectionState.Open;
        if (opened) connection.Open();
        try
        {
            // If any ALTER fails, disposing the uncommitted transaction rolls back the earlier
            // ones, so the table is never left with only part of the set.
            using var transaction = connection.BeginTransaction();
            foreach (var field in Columns)
                if (!HasColumn(connection, field.Table, field.Column))
                {
                    // Microsoft.Data.Sqlite rejects a command without its Transaction set while
                    // the connection has an open transaction.
                    using var command = connection.CreateCommand(); command.Transaction = transaction;
                    command.CommandText = $"ALTER TABLE \"{field.Table}\" ADD COLUMN \"{field.Column}\" {field.Type} NULL;"; command.ExecuteNonQuery();
                }
            transaction.Commit();
        }
        finally { if (opened) connection.Close(); }
    }
    public static void ReconcileAppliedMigration(AppDbContext db)
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection(); bool opened = connection.State != System.Data.ConnectionState.Open;
        if (opened) connection.Open();
        try
        {
            // Until every column exists the migration stays unrecorded, so the runner can still
            // apply it.
            if (!Columns.All(field => HasColumn(connection, field.Table, field.Column))) return;
            using var check = connection.CreateCommand(); check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory'";
            // Without a history table no migration has run yet, and there is nothing to reconcile.
            if (Convert.ToInt32(check.ExecuteScalar()) == 0) return;
            // INSERT OR IGNORE lets repeated startups leave an existing row unchanged.
            using var insert = connection.CreateCommand(); insert.CommandText = "INSERT OR IGNORE INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ($id, $version)";
            insert.Parameters.AddWithValue("$id", MigrationId);
            // ProductVersion is the major.minor.build of the loaded EF Core assembly.
            insert.Parameters.AddWithValue("$version", typeof(DbContext).Assembly.GetName().Version!.ToString(3));
            insert.ExecuteNonQuery();
        }
        finally { if (opened) connection.Close(); }
    }
    private static bool HasColumn(SqliteConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand(); command.CommandText = $"PRAGMA table_info(\"{table}\")";
        using var reader = command.ExecuteReader();
        while (reader.Read()) if (reader.GetString(1) == column) return true;
        return false;
    }
}
