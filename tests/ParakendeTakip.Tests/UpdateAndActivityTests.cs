/*
 * Tests the update check, the download and unpack steps, and the desktop activity outbox against
 * loopback servers from LocalHttp. In the update test, one handler answers both the manifest
 * request and the zip download, telling them apart by a path ending in .zip. It reads the captured
 * version variable each time it answers, so changing that variable later makes the same server
 * report another version. The activity test first records an event with nothing listening. It then
 * starts a server on that same prefix and checks that the queued event is sent before the new one.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ParakendeTakip.Services;
using ParakendeTakip.Updates;

namespace ParakendeTakip.Tests;

public class UpdateAndActivityTests
{
    private static byte[] Zip(string name, string text)
    {
        using var memory = new MemoryStream();
        // The archive is disposed at the end of this using block, before ToArray runs. That is
        // what writes the zip's central directory, so the bytes form a complete archive.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
            writer.Write(text);
        return memory.ToArray();
    }

    [Fact]
    public async Task NewerVersionBlocksStartAndItsZipIsFetchedAndUnpacked()
    {
        string prefix = LocalHttp.FreePrefix();
        string version = "9999.1.0";
        // The lambda captures version by reference, so the reassignment further down changes what
        // later manifest requests return, without restarting the server.
        using var server = LocalHttp.Serve(prefix, request => request.Url!.AbsolutePath.EndsWith(".zip")
            ? Zip("ParakendeTakip.exe", "yeni surum")
            : JsonSerializer.SerializeToUtf8Bytes(new { version, notes = "Duzeltmeler", downloadUrl = prefix + "paket.zip" }));

        var check = await new UpdateCheckService(LocalHttp.Client(prefix)).CheckForUpdatesAsync();
        Assert.True(check.Success && check.IsUpdateAvailable);
        Assert.Equal("Duzeltmeler", check.Manifest!.Notes);

        var downloader = new UpdateDownloadService(LocalHttp.Client(prefix));
        var download = await downloader.DownloadAsync(check.Manifest);
        Assert.True(download.Success, download.ErrorMessage);
        var extract = await downloader.ZipExtractAsync(check.Manifest, download.FilePath!);
        Assert.True(extract.Success, extract.ErrorMessage);
        Assert.Equal("yeni surum", File.ReadAllText(Path.Combine(extract.ExtractedPath!, "ParakendeTakip.exe")));

        // Serving the running app's own version must give a successful check with no update, so an
        // equal version does not count as newer.
        version = AppVersionService.GetCurrentVersion();
        var same = await new UpdateCheckService(LocalHttp.Client(prefix)).CheckForUpdatesAsync();
        Assert.True(same.Success);
        Assert.False(same.IsUpdateAvailable);
    }

    [Fact]
    public async Task UnreachableUpdateSourceLetsStartGoOn()
    {
        // A free port with no listener behind it makes the request fail, and the check reports
        // failure and no update instead of throwing.
        var check = await new UpdateCheckService(LocalHttp.Client(LocalHttp.FreePrefix())).CheckForUpdatesAsync();

        Assert.False(check.Success);
        Assert.False(check.IsUpdateAvailable);
    }

    [Fact]
    public async Task ActivityIsQueuedWhilePanelIsDownAndSentLater()
    {
        string outbox = Path.Combine(Directory.CreateTempSubdirectory().FullName, "activity-outbox");
        string prefix = LocalHttp.FreePrefix();
        var identity = new DesktopActivityIdentity(1, 2, 3, "PC-1", SessionProtector.ComputeHardwareIdHash("PC-1"));
        var activity = new DesktopActivityService(LocalHttp.Client(prefix), outbox, identity, "1.2.3");

        // No server is listening yet, so the close event is kept as a single file in the outbox.
        await activity.RecordCloseAsync();
        Assert.Single(Directory.GetFiles(outbox));

        var received = new List<string>();
        // Same prefix as the service's client, so this panel now receives its requests. Bodies are
        // added under a lock because the handler runs on a background task while the test reads
        // the list.
        using var panel = LocalHttp.Serve(prefix, request =>
        {
            lock (received) received.Add(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            return Array.Empty<byte>();
        });
        await activity.RecordOpenAsync();

        Assert.Empty(Directory.GetFiles(outbox));
        // Assert.Collection checks order: the close event queued earlier must reach the panel
        // before the open event recorded afterwards.
        Assert.Collection(received,
            close => Assert.Contains("\"eventType\":\"close\"", close),
            open => Assert.Contains("\"eventType\":\"open\"", open));
    }
}
