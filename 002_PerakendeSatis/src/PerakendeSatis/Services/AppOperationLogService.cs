/*
 * Stores operation log entries as one JSON line each in a per-day file, under the machine-wide
 * data folder on Windows and the user's data folder elsewhere, and reads them back filtered and
 * sorted. WriteAsync serializes outside a static lock and appends inside it, so every instance in
 * the process shares one writer at a time. Read scans all .log files line by line, skips blank or
 * unparsable lines, then keeps entries from the chosen period that match the search text, newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PerakendeSatis.Models;

namespace PerakendeSatis.Services;

public class AppOperationLogService
{
    /// <summary>
    /// Static, so every instance shares it; it only orders appends within this process, not across
    /// processes.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);
    /// <summary>
    /// The same Web-default options are used for writing and reading, so camelCase property names
    /// written here round-trip on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _logDirectory;

    public AppOperationLogService()
    {
        // %ProgramData% on Windows, where the desktop shell keeps its files too; elsewhere the common data
        // folder (/usr/share) needs root, so the user's own data folder (~/.local/share) is used.
        _logDirectory = Path.Combine(
            Environment.GetFolderPath(OperatingSystem.IsWindows()
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData),
            "PerakendeTakip",
            "logs");
    }

    public async Task WriteAsync(AppOperationLogEntry entry)
    {
        // Created on every write, so logging keeps working if the folder is removed while the app
        // runs.
        Directory.CreateDirectory(_logDirectory);

        // The file is chosen by the entry's own timestamp, not the current clock, as
        // year-month-day plus ".log".
        var filePath = Path.Combine(_logDirectory, $"{entry.Timestamp:yyyy-MM-dd}.log");
        // Each entry must stay on one line, because the reader splits files by line and parses
        // each line separately.
        var line = JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine;

        // Serialization happens before the lock is taken, keeping the locked section to the file
        // append alone.
        await WriteLock.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(filePath, line);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public List<AppOperationLogEntry> Read(string period, string? search)
    {
        // Creating the folder first keeps GetFiles from throwing when nothing was logged yet; the
        // result is then an empty list.
        Directory.CreateDirectory(_logDirectory);

        var rangeStart = GetRangeStart(period);
        var normalizedSearch = search?.Trim();

        // Every log file is parsed whatever its name, and the period filter works on each entry's
        // Timestamp, so a daily query still reads all files.
        return Directory.GetFiles(_logDirectory, "*.log", SearchOption.TopDirectoryOnly)
            .SelectMany(ReadEntriesFromFile)
            .Where(x => x.Timestamp >= rangeStart)
            .Where(x => MatchesSearch(x, normalizedSearch))
            .OrderByDescending(x => x.Timestamp)
            .ToList();
    }

    private IEnumerable<AppOperationLogEntry> ReadEntriesFromFile(string filePath)
    {
        // Opened with write sharing, so a request appending to today's file meanwhile neither fails nor makes this fail.
        using var reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // ReadLine returns null at end of file, which fails the non-null pattern and ends the
        // loop.
        while (reader.ReadLine() is { } rawLine)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            AppOperationLogEntry? entry = null;
            // The bare catch swallows any parse error, leaving entry null so the line is dropped;
            // a line holding the JSON literal null is dropped the same way.
            try
            {
                entry = JsonSerializer.Deserialize<AppOperationLogEntry>(rawLine, JsonOptions);
            }
            catch
            {
                // Bozuk satirlar listeyi bozmasin.
            }

            if (entry is not null)
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// A null, empty or whitespace search matches everything; otherwise any text field or the
    /// status code as text may contain it, ignoring case, so "40" matches both 400 and 404.
    /// </summary>
    private static bool MatchesSearch(AppOperationLogEntry entry, string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        return Contains(entry.Method, search)
            || Contains(entry.Path, search)
            || Contains(entry.QueryString, search)
            || Contains(entry.Endpoint, search)
            || Contains(entry.Details, search)
            || Contains(entry.IpAddress, search)
            || entry.StatusCode.ToString().Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Contains(string? value, string search)
    {
        // A null or blank field never matches, even for a search that is itself blank.
        return !string.IsNullOrWhiteSpace(value) && value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or unknown periods fall back to local midnight today; "haftalik" is a rolling seven
    /// days back from now, including the time of day, and "aylik" is one calendar month back. The
    /// later comparison ignores DateTime.Kind, so timestamps are treated as local time.
    /// </summary>
    private static DateTime GetRangeStart(string? period)
    {
        return (period ?? "gunluk").Trim().ToLowerInvariant() switch
        {
            "haftalik" => DateTime.Now.AddDays(-7),
            "aylik" => DateTime.Now.AddMonths(-1),
            _ => DateTime.Today
        };
    }
}
