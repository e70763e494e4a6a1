/*
 * Builds zip backups of the SQLite database plus service photos, and restores them. Both creation
 * paths use CreateBackupArchive. It snapshots the live database with VACUUM INTO into a temp file,
 * stores the snapshot as perakende.db, and adds every .jpg under ServisFotograflari by its path
 * relative to the content root; the snapshot is always deleted afterwards. Public methods wrap any
 * failure in InvalidOperationException, with a user message chosen by GetFriendlyExceptionMessage
 * and the original exception kept as inner. RestoreBackup copies the incoming stream to a temp zip
 * and extracts only the database and photo entries onto the content root.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Hosting;
using PerakendeSatis.Data;

namespace PerakendeSatis.Services;

public class DatabaseBackupService
{
    private readonly AppDbContext _context;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<DatabaseBackupService> _logger;

    public DatabaseBackupService(AppDbContext context, IWebHostEnvironment env, ILogger<DatabaseBackupService> logger)
    {
        _context = context;
        _env = env;
        _logger = logger;
    }

    /// <summary>
    /// The archive is built in the temp folder and read fully into memory. The file is deleted even
    /// when reading fails, so the caller holds the only copy.
    /// </summary>
    public byte[] CreateDownloadBackupBytes()
    {
        try
        {
            var tempDirectory = Path.GetTempPath();
            var zipPath = CreateBackupArchive(tempDirectory, "parakende_yedek");
            try
            {
                return File.ReadAllBytes(zipPath);
            }
            finally
            {
                TryDeleteFile(zipPath);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(GetFriendlyExceptionMessage(ex, "Veritabani yedegi alma"), ex);
        }
    }

    /// <summary>
    /// Returns the path of the zip it created. The file stays on disk and belongs to the caller.
    /// </summary>
    public string CreateSupportBackupArchive(string outputDirectory, string filePrefix)
    {
        try
        {
            return CreateBackupArchive(outputDirectory, filePrefix);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(GetFriendlyExceptionMessage(ex, "Veritabani yedegi alma"), ex);
        }
    }

    /// <summary>
    /// The stream is copied to a GUID-named temp zip first, because ZipFile.OpenRead needs a file
    /// path. The finally removes that temp zip whether or not extraction succeeds.
    /// </summary>
    public void RestoreBackup(Stream zipStream)
    {
        var tempZip = Path.Combine(Path.GetTempPath(), $"parakende_restore_{Guid.NewGuid():N}.zip");
        try
        {
            using (var fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                zipStream.CopyTo(fs);
            }

            // Only what a backup holds is restored: the database and the photos under ServisFotograflari.
            using var archive = ZipFile.OpenRead(tempZip);
            // The trailing separator makes the prefix test require a location inside the folder.
            // For example, ".../ServisFotograflariX/a.jpg" does not match
            // ".../ServisFotograflari/".
            var photosDirectory = Path.GetFullPath(Path.Combine(_env.ContentRootPath, "ServisFotograflari")) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                // GetFullPath resolves ".." segments, so the prefix test sees where the file would
                // really land.
                var target = Path.GetFullPath(Path.Combine(_env.ContentRootPath, entry.FullName));
                // Skips every entry that is neither perakende.db nor a file inside the photos
                // folder; an empty Name marks a directory entry. perakende.db is written to the
                // content root and overwrites any existing file there.
                if (entry.FullName != "perakende.db" && (!target.StartsWith(photosDirectory, StringComparison.Ordinal) || entry.Name.Length == 0)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(GetFriendlyExceptionMessage(ex, "Veritabani geri yukleme"), ex);
        }
        finally
        {
            TryDeleteFile(tempZip);
        }
    }

    private string CreateBackupArchive(string outputDirectory, string filePrefix)
    {
        Directory.CreateDirectory(outputDirectory);

        // Timestamps have one-second resolution. Two archives with the same prefix in the same
        // second share a name, and the existing file is deleted first so the later one replaces
        // it.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var zipPath = Path.Combine(outputDirectory, $"{filePrefix}_{timestamp}.zip");
        // A GUID name keeps concurrent snapshots from colliding in the temp folder.
        var snapshotPath = Path.Combine(Path.GetTempPath(), $"perakende_snapshot_{Guid.NewGuid():N}.db");

        if (File.Exists(zipPath)) File.Delete(zipPath);

        try
        {
            CreateSqliteSnapshot(snapshotPath);

            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // The database entry uses the default compression. Photos use Fastest.
                archive.CreateEntryFromFile(snapshotPath, "perakende.db");

                var photosDirectory = Path.Combine(_env.ContentRootPath, "ServisFotograflari");
                if (Directory.Exists(photosDirectory))
                {
                    foreach (var photoPath in Directory.EnumerateFiles(photosDirectory, "*.jpg", SearchOption.AllDirectories))
                    {
                        // Backslashes become forward slashes, so ServisFotograflari\12\a.jpg is
                        // stored as ServisFotograflari/12/a.jpg. RestoreBackup can then match
                        // these entries against the photos folder.
                        var entryName = Path.GetRelativePath(_env.ContentRootPath, photoPath).Replace('\\', '/');
                        archive.CreateEntryFromFile(photoPath, entryName, CompressionLevel.Fastest);
                    }
                }
            }
        }
        finally
        {
            TryDeleteFile(snapshotPath);
        }

        return zipPath;
    }

    /// <summary>
    /// Throws FileNotFoundException when the database is missing. Any earlier snapshot file is
    /// removed because VACUUM INTO fails when its target already exists and is not empty.
    /// </summary>
    private void CreateSqliteSnapshot(string snapshotPath)
    {
        var databasePath = ResolveDatabasePath();
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("Veritabani dosyasi bulunamadi.", databasePath);
        }

        TryDeleteFile(snapshotPath);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var cmd = connection.CreateCommand();
        // VACUUM INTO writes a consistent, compacted copy while using only a read-only connection.
        // The path is embedded as an escaped SQL string literal.
        cmd.CommandText = $"VACUUM INTO {BuildSqliteStringLiteral(snapshotPath)};";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// An empty data source falls back to perakende.db in the content root. A relative source is
    /// resolved against the content root, not the current directory, and a rooted path is used as
    /// it is.
    /// </summary>
    private string ResolveDatabasePath()
    {
        var dataSource = _context.Database.GetDbConnection().DataSource;
        if (string.IsNullOrWhiteSpace(dataSource))
        {
            return Path.Combine(_env.ContentRootPath, "perakende.db");
        }

        if (!Path.IsPathRooted(dataSource))
        {
            return Path.GetFullPath(Path.Combine(_env.ContentRootPath, dataSource));
        }

        return dataSource;
    }

    private static string BuildSqliteStringLiteral(string value)
        => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Swallows every error, so a failed cleanup never replaces the real result or exception.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The file-in-use test runs first because it searches the whole inner-exception chain. Type
    /// matches follow, and anything else falls through to matching on the message text.
    /// </summary>
    private static string GetFriendlyExceptionMessage(Exception ex, string operationName)
    {
        if (IsFileInUseError(ex))
        {
            return "Veritabani dosyasi su anda baska bir islem tarafindan kullaniliyor. Lutfen acik diger program pencerelerini kapatip tekrar deneyin.";
        }

        switch (ex)
        {
            case UnauthorizedAccessException:
                return "Secilen konuma erisim izni yok. Lutfen farkli bir klasor secin veya uygulamayi yetkili olarak calistirin.";
            case DirectoryNotFoundException:
                return "Secilen klasor bulunamadi. Lutfen klasor yolunu kontrol edin.";
            case PathTooLongException:
                return "Klasor veya dosya yolu cok uzun. Lutfen daha kisa bir yol kullanin.";
            case InvalidDataException:
                return "Yedek dosyasi gecersiz veya bozuk gorunuyor.";
            case FileNotFoundException:
                return "Islem icin gerekli dosya bulunamadi.";
            case NotSupportedException:
                return "Girilen klasor veya dosya yolu gecersiz.";
            default:
                return GetFriendlyMessageFromText(ex.Message, $"{operationName} sirasinda beklenmeyen bir hata olustu. Lutfen tekrar deneyin.");
        }
    }

    /// <summary>
    /// Matches fragments of English framework messages. When nothing matches, it returns
    /// fallbackMessage, or the raw message if no fallback was given. GetFriendlyExceptionMessage
    /// always passes a fallback.
    /// </summary>
    private static string GetFriendlyMessageFromText(string message, string? fallbackMessage = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return fallbackMessage ?? "Beklenmeyen bir hata olustu. Lutfen tekrar deneyin.";
        }

        if (message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("because it is being used", StringComparison.OrdinalIgnoreCase))
        {
            return "Veritabani dosyasi su anda baska bir islem tarafindan kullaniliyor. Lutfen acik diger program pencerelerini kapatip tekrar deneyin.";
        }

        if (message.Contains("access to the path", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("is denied", StringComparison.OrdinalIgnoreCase))
        {
            return "Secilen klasore veya dosyaya erisim izni yok. Lutfen farkli bir konum secin veya uygulamayi yetkili olarak calistirin.";
        }

        if (message.Contains("could not find a part of the path", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("directory name is invalid", StringComparison.OrdinalIgnoreCase))
        {
            return "Secilen klasor yolu gecersiz veya bulunamadi. Lutfen klasor yolunu kontrol edin.";
        }

        if (message.Contains("path is too long", StringComparison.OrdinalIgnoreCase))
        {
            return "Klasor veya dosya yolu cok uzun. Lutfen daha kisa bir yol kullanin.";
        }

        return fallbackMessage ?? message;
    }

    private static bool IsFileInUseError(Exception ex)
    {
        // Only the text of an IOException is checked. The recursion walks InnerException until it
        // finds a match or reaches the end of the chain.
        if (ex is IOException ioEx &&
            (ioEx.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase) ||
             ioEx.Message.Contains("because it is being used", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return ex.InnerException != null && IsFileInUseError(ex.InnerException);
    }
}
