/*
 * Restores the local SQLite database from a cloud backup, but only after an admin approves the
 * request. StatusAsync turns the remote backup and approval into screen state. SubmitAsync first
 * stores the candidate backup hash in the shared local state, then asks for approval. RestoreAsync
 * checks the approval again, then downloads and validates the zip into a per-attempt staging
 * folder. Under the runtime's restore, transfer and metadata locks, it saves a safety archive of
 * the current database and copies the staged database over the live file. If that copy throws, it
 * copies the original back.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace PerakendeSatis.Services;

/// <summary>
/// CanRestore is true only when the local status is "Approved" and the approval fetched in the same
/// StatusAsync call has not expired.
/// </summary>
public sealed record RestoreScreenState(
    bool HasBackup,
    bool Waiting,
    string? Status,
    string? RequestId,
    DateTime? BackupAt,
    bool CanRestore,
    string? Error);

public sealed class CloudRestoreService
{
    private readonly CloudRestoreLocalState _local;
    private readonly CloudRestoreRemoteClient _remote;
    private readonly PerakendeSatis.Data.AppDbContext _db;
    private readonly DatabaseBackupService _backups;
    private readonly IWebHostEnvironment _environment;

    public CloudRestoreService(
        CloudRestoreLocalState local, CloudRestoreRemoteClient remote,
        PerakendeSatis.Data.AppDbContext db, DatabaseBackupService backups,
        IWebHostEnvironment environment)
    {
        _local = local;
        _remote = remote;
        _db = db;
        _backups = backups;
        _environment = environment;
    }

    /// <summary>
    /// Polls the remote approval only while a request exists and is not "Completed", and writes a
    /// changed remote status back to local state. With no pending request, approval stays null, so
    /// CanRestore is false even if the stored status reads "Approved".
    /// </summary>
    public async Task<RestoreScreenState> StatusAsync(CancellationToken token)
    {
        var backup = await _remote.BackupAsync(_local.Value.InstallationId, protect: false, token);
        RestoreApproval? approval = null;
        if (_local.Value.RequestId != null && _local.Value.Status != "Completed")
        {
            approval = await _remote.ApprovalAsync(_local.Value, false, token);
            if (approval.Status != _local.Value.Status)
                _local.Change(s => s with { Status = approval.Status });
        }
        return new RestoreScreenState(
            backup != null,
            _local.Value.StartupWaiting,
            _local.Value.Status,
            _local.Value.RequestId,
            backup?.LastBackupAt,
            _local.Value.Status == "Approved" && approval?.ExpiresAt > DateTime.UtcNow,
            _local.Value.LastError);
    }

    /// <summary>
    /// A backup must exist on the remote; a null result throws. CandidateSha256 is stored before
    /// ApprovalAsync because that call receives the whole local state. The startup flag is kept as
    /// StartupWaiting.
    /// </summary>
    public async Task SubmitAsync(bool startup, CancellationToken token)
    {
        var backup = await _remote.BackupAsync(_local.Value.InstallationId, true, token)
            ?? throw new InvalidOperationException("Geri yuklenecek bulut yedegi yok veya bulut yetkisi kapali.");
        _local.Change(s => s with { CandidateSha256 = backup.Sha256, UploadProtected = true });
        var approval = await _remote.ApprovalAsync(_local.Value, true, token);
        _local.Change(s => s with
        {
            ChoiceHandled = true,
            StartupWaiting = startup,
            Status = approval.Status,
            RequestId = approval.RequestId,
            LastError = null
        });
    }

    /// <summary>
    /// Marks the choice as handled without creating a request, which also ends any startup wait.
    /// </summary>
    public void Skip() => _local.Change(s => s with { ChoiceHandled = true, StartupWaiting = false });

    /// <summary>
    /// Returns false while a restore is running or GateStartup holds. A state that is not fresh, or
    /// already protected, passes at once. Otherwise the backup is fetched once with protection and
    /// its hash is recorded, which may be null when no backup exists.
    /// </summary>
    public async Task<bool> ProtectBeforeUploadAsync(CancellationToken token)
    {
        if (CloudRestoreRuntime.Restoring || _local.GateStartup) return false;
        if (!_local.Value.Fresh || _local.Value.UploadProtected) return true;
        var backup = await _remote.BackupAsync(_local.Value.InstallationId, true, token);
        _local.Change(s => s with { UploadProtected = true, CandidateSha256 = backup?.Sha256 });
        return true;
    }

    public async Task RestoreAsync(CancellationToken token)
    {
        // A zero timeout makes this a try-acquire, so a second concurrent restore fails at once
        // instead of queueing. The semaphore is released only on the path that acquired it.
        if (!await CloudRestoreRuntime.RestoreLock.WaitAsync(0, token))
            throw new InvalidOperationException("Geri yukleme zaten devam ediyor.");
        try { await RestoreCoreAsync(token); }
        finally { CloudRestoreRuntime.RestoreLock.Release(); }
    }

    private async Task RestoreCoreAsync(CancellationToken token)
    {
        // Approval and expiry are checked again right before the download, so an approval that
        // expired after the screen showed it is refused here.
        var state = await StatusAsync(token);
        if (!state.CanRestore)
            throw new InvalidOperationException("Geri yukleme icin gecerli admin onayi bekleniyor.");
        // The "N" format gives 32 hex digits with no dashes, so each attempt gets its own folder;
        // the final finally deletes it.
        var stage = Path.Combine(_environment.ContentRootPath, "restore-staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var zipPath = Path.Combine(stage, "backup.zip");
        var stagedDb = Path.Combine(stage, "perakende.db");
        try
        {
            await _remote.DownloadAsync(_local.Value, zipPath, token);
            // The hash and database checks run before BeginAsync and the locks, so a bad download
            // fails without entering restore mode.
            await ValidateAndExtractAsync(zipPath, stagedDb, _local.Value.CandidateSha256 ?? "", token);
            await CloudRestoreRuntime.BeginAsync(token);
            // Both locks are held for the whole swap. The nested finally blocks release them in
            // reverse order of acquisition.
            await CloudRestoreRuntime.TransferLock.WaitAsync(token);
            try
            {
                await CloudRestoreRuntime.MetadataLock.WaitAsync(token);
                try
                {
                    // The safety archive is created before the live file is touched. Its
                    // perakende.db entry becomes original.db, the rollback source;
                    // CreateBackupArchive always writes that entry.
                    var safety = _backups.CreateSupportBackupArchive(
                        Path.Combine(_environment.ContentRootPath, "restore-safety"), "geri_yukleme_oncesi");
                    var originalDb = Path.Combine(stage, "original.db");
                    using (var archive = System.IO.Compression.ZipFile.OpenRead(safety))
                        archive.GetEntry("perakende.db")!.ExtractToFile(originalDb);
                    // The replace target is the exact data source the EF context uses, so the
                    // application reads the restored data.
                    var target = _db.Database.GetDbConnection().DataSource;
                    try
                    {
                        ReplaceDatabase(stagedDb, target);
                        _local.Change(s => s with
                        {
                            ChoiceHandled = true, StartupWaiting = false,
                            UploadProtected = true, Fresh = false, Status = "Completed", LastError = null
                        });
                    }
                    catch
                    {
                        // Rollback copies the saved original back and rethrows, so the outer catch
                        // still records the error.
                        ReplaceDatabase(originalDb, target);
                        throw;
                    }
                }
                finally { CloudRestoreRuntime.MetadataLock.Release(); }
            }
            finally { CloudRestoreRuntime.TransferLock.Release(); }
        }
        catch (Exception ex)
        {
            // Clears the Restoring flag and stores LastError. Messages of
            // InvalidOperationException, such as validation failures, are shown as they are; any
            // other failure gets a generic connection, disk and safety-copy hint.
            CloudRestoreRuntime.Restoring = false;
            _local.Change(s => s with
            {
                LastError = "Geri yukleme tamamlanamadi. " + (ex is InvalidOperationException ? ex.Message : "Baglantiyi, disk alanini ve guvenlik kopyasini kontrol edin.")
            });
            throw;
        }
        finally { try { Directory.Delete(stage, true); } catch { } }
    }

    /// <summary>
    /// Hashes the whole zip file. ToHexString returns uppercase, so the comparison ignores case.
    /// </summary>
    public static async Task ValidateAndExtractAsync(string zipPath, string destination, string expectedHash, CancellationToken token)
    {
        await using (var input = File.OpenRead(zipPath))
        {
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
            if (!hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Yedek butunlugu dogrulanamadi.");
        }
        using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
        var entries = archive.Entries.Where(x => x.FullName == "perakende.db").ToList();
        // Requires exactly one perakende.db entry, with a size above zero and at most 2147483648
        // bytes (2 GiB).
        if (entries.Count != 1 || entries[0].Length == 0 || entries[0].Length > 2147483648)
            throw new InvalidOperationException("Gecerli DB yedegi bulunamadi.");
        entries[0].ExtractToFile(destination);
        // Opened read-only with pooling off, so the file handle closes when the connection is
        // disposed.
        using var connection = new SqliteConnection($"Data Source={destination};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA integrity_check";
        if (!string.Equals(Convert.ToString(check.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Yedek DB butunluk kontrolunden gecmedi.");
        check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Urunler','Satislar','Servisler','Ayarlar')";
        // All four named tables must be present, so the count has to be exactly 4.
        if (Convert.ToInt32(check.ExecuteScalar()) != 4)
            throw new InvalidOperationException("Yedek bu uygulamayla uyumlu degil.");
        check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory'";
        // Migrations are checked only when the history table exists. An in-memory context lists
        // the migrations this build knows, and any unknown MigrationId in the backup means it
        // comes from a newer build.
        if (Convert.ToInt32(check.ExecuteScalar()) > 0)
        {
            using var context = new PerakendeSatis.Data.AppDbContext(
                new DbContextOptionsBuilder<PerakendeSatis.Data.AppDbContext>().UseSqlite("Data Source=:memory:").Options);
            var available = context.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
            check.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory";
            using var reader = check.ExecuteReader();
            while (reader.Read())
                if (!available.Contains(reader.GetString(0)))
                    throw new InvalidOperationException("Yedek daha yeni bir uygulama surumune ait. Once programi guncelleyin.");
        }
    }

    /// <summary>
    /// SQLite's online backup copies every page of the source into the destination and replaces its
    /// content. The same method serves both the forward swap and the rollback.
    /// </summary>
    public static void ReplaceDatabase(string source, string destination)
    {
        using var input = new SqliteConnection($"Data Source={source};Mode=ReadOnly;Pooling=False");
        using var output = new SqliteConnection($"Data Source={destination};Pooling=False");
        input.Open(); output.Open();
        input.BackupDatabase(output);
    }
}
