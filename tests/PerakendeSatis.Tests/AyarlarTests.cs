/*
 * Drives the settings pages of the sales server end to end through ServerFactory's in-memory host.
 * Each test posts forms with the client, then checks the result on rendered pages and by reading
 * the database through factory.Query or services from the container. Fields pairs a flat list of
 * alternating names and values, and Token takes the antiforgery token from a page for the one
 * multipart form built by hand. The last test skips the web host: it writes signed session files
 * and loads them directly.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PerakendeSatis.Models;
using PerakendeSatis.Security;
using PerakendeSatis.Services;

namespace PerakendeSatis.Tests;

public class AyarlarTests
{
    /// <summary>
    /// Chunk(2) pairs each name with the value that follows it, so callers must pass an even count
    /// of strings.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Fields(params string[] pairs) =>
        pairs.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1]));

    /// <summary>
    /// Groups[1].Value of a failed match is empty, so a page without the hidden token field yields
    /// an empty string.
    /// </summary>
    private static string Token(string page) =>
        Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    [Fact]
    public async Task FirmDetails_AreSaved_AndShownOnDashboard()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // The name is posted with surrounding spaces and read back without them, so the save trims
        // it.
        var saved = await client.PostFormAsync("/Ayarlar", "/Ayarlar", Fields(
            "Ayar.FirmaAdi", " Yildiz Iletisim ", "Ayar.Telefon", "0555 111 22 33", "Ayar.Adres", "Ankara", "Ayar.FisMesaj", "Yine bekleriz"));

        Assert.Contains("Ayarlar kaydedildi.", await saved.Content.ReadAsStringAsync());
        Assert.Contains("Yildiz Iletisim", await client.GetStringAsync("/"));
        var ayar = factory.Query(db => db.Ayarlar.Single());
        Assert.Equal(("Yildiz Iletisim", "0555 111 22 33", "Ankara", "Yine bekleriz"), (ayar.FirmaAdi, ayar.Telefon, ayar.Adres, ayar.FisMesaj));
    }

    [Fact]
    public async Task ServiceLock_IsSetHashed_ChangedWithCurrentPassword_AndResetWithAnswerOrRecoveryCode()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var kilit = new ServisKilitGuvenlikService();
        // Takes the text of the first code element. The recovery code appears in the response to
        // the post that sets it, and the check on /Ayarlar below shows it is not on the page
        // later.
        string RecoveryCode(string page) => Regex.Match(page, "<code>([^<]+)</code>").Groups[1].Value;

        var set = await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/KaydetServisKilidi", Fields(
            "ServisKilidi.YeniSifre", "gizli123", "ServisKilidi.SifreTekrar", "gizli123",
            "ServisKilidi.GuvenlikSorusu", "Renk?", "ServisKilidi.GuvenlikCevabi", "mavi"))).Content.ReadAsStringAsync();
        var code = RecoveryCode(set);
        // Six groups of four upper-case hex digits, joined by hyphens.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$", code);
        Assert.DoesNotContain(code, await client.GetStringAsync("/Ayarlar"));
        var ayar = factory.Query(db => db.Ayarlar.Single());
        Assert.True(ayar.ServisKilitAktifMi);
        // The stored value is not the password itself, yet IsSecretValid accepts the password and
        // the recovery code against their stored hashes.
        Assert.NotEqual("gizli123", ayar.ServisKilitSifreHash);
        Assert.True(kilit.IsSecretValid(ayar.ServisKilitSifreHash, "gizli123"));
        Assert.True(kilit.IsSecretValid(ayar.ServisKilitKurtarmaKodHash, code));

        // The change form also replaces the security question and answer. The answer set here is
        // the one the reset by answer below relies on.
        string[] change(string current) => ["ServisKilidiDegistirme.MevcutSifre", current, "ServisKilidiDegistirme.YeniSifre", "yeni1234",
            "ServisKilidiDegistirme.SifreTekrar", "yeni1234", "ServisKilidiDegistirme.YeniGuvenlikSorusu", "Sehir?", "ServisKilidiDegistirme.YeniGuvenlikCevabi", "izmir"];
        // A wrong current password is refused. The same form with the right one goes through.
        Assert.Contains("Mevcut sifre hatali.", await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/DegistirServisKilidi", Fields(change("yanlis1")))).Content.ReadAsStringAsync());
        Assert.Contains("Servis kilit sifresi guncellendi.", await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/DegistirServisKilidi", Fields(change("gizli123")))).Content.ReadAsStringAsync());

        string[] reset(string key, string value, string password) => [key, value, "ServisKilidiSifirlama.YeniSifre", password,
            "ServisKilidiSifirlama.SifreTekrar", password, "ServisKilidiSifirlama.YeniGuvenlikSorusu", "Hayvan?", "ServisKilidiSifirlama.YeniGuvenlikCevabi", "kedi"];
        // Reset by the security answer set in the change step. Its response page carries a new
        // recovery code.
        var byAnswer = await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/SifirlaServisKilidiGuvenlikSorusu",
            Fields(reset("ServisKilidiSifirlama.GuvenlikCevabi", "izmir", "ucuncu123")))).Content.ReadAsStringAsync();
        Assert.Contains("Servis kilit sifresi yenilendi.", byAnswer);
        // The first recovery code is refused after the reset by answer, so that reset replaced it.
        // The code taken from byAnswer's page is then accepted.
        Assert.Contains("Kurtarma kodu hatali.", await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/SifirlaServisKilidiKurtarmaKodu",
            Fields(reset("ServisKilidiSifirlama.KurtarmaKodu", code, "dorduncu1")))).Content.ReadAsStringAsync());
        Assert.Contains("Servis kilit sifresi yenilendi.", await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/SifirlaServisKilidiKurtarmaKodu",
            Fields(reset("ServisKilidiSifirlama.KurtarmaKodu", RecoveryCode(byAnswer), "dorduncu1")))).Content.ReadAsStringAsync());
        // The password from the last reset is the one that verifies against the stored hash.
        Assert.True(kilit.IsSecretValid(factory.Query(db => db.Ayarlar.Single()).ServisKilitSifreHash, "dorduncu1"));
    }

    [Fact]
    public async Task Backup_DownloadsSqliteFile_UploadBringsItsDataBack_AndNoFileIsRefused()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        factory.WithDb(db => db.Urunler.Add(new Urun { Ad = "Şarj Aleti", SatisFiyat = 250, Stok = 4 }));

        var backupPath = Path.Combine(factory.Root, "indirilen.db");
        // Yedekle returns the raw SQLite file. Pooling=False means the connection does not stay
        // open on the file after disposal.
        await File.WriteAllBytesAsync(backupPath, await client.GetByteArrayAsync("/Ayarlar/Yedekle"));
        using (var connection = new SqliteConnection($"Data Source={backupPath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Ad FROM Urunler";
            Assert.Equal("Şarj Aleti", command.ExecuteScalar());
        }

        // Renaming the product after the backup makes the restore visible: the upload must bring
        // the old name back.
        factory.WithDb(db => db.Urunler.Single().Ad = "Değişti");
        async Task<string> UploadAsync(bool withFile)
        {
            // Each call fetches /Ayarlar again for a fresh token. Without withFile the form holds
            // only the token, and the page answers by asking for a backup file.
            var form = new MultipartFormDataContent { { new StringContent(Token(await client.GetStringAsync("/Ayarlar"))), "__RequestVerificationToken" } };
            if (withFile) form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(backupPath)), "file", "indirilen.db");
            return await (await client.PostAsync("/Ayarlar/YedekYukle", form)).Content.ReadAsStringAsync();
        }

        Assert.Contains("Veritabani geri yuklendi.", await UploadAsync(withFile: true));
        Assert.Equal("Şarj Aleti", factory.Query(db => db.Urunler.Single().Ad));
        Assert.Contains("Geri yuklemek icin bir yedek dosyasi secin.", await UploadAsync(withFile: false));

        // A backup archive restores its photos; a file it holds besides them and the database stays out of the content root.
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Both entries are
        // empty; only their paths matter.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true)) { archive.CreateEntry("ServisFotograflari/1/kabul.jpg"); archive.CreateEntry("appsettings.json"); }
        // Rewinds the stream so RestoreBackup reads the archive from its start.
        zip.Position = 0;
        using (var scope = factory.Services.CreateScope()) scope.ServiceProvider.GetRequiredService<DatabaseBackupService>().RestoreBackup(zip);
        // The photo entry lands under the content root, while the appsettings.json entry is not
        // written there.
        Assert.True(File.Exists(Path.Combine(factory.Root, "ServisFotograflari", "1", "kabul.jpg")));
        Assert.False(File.Exists(Path.Combine(factory.Root, "appsettings.json")));
    }

    [Fact]
    public async Task CloudBackupRequest_IsRefusedByThePanel_AndLocallyWithoutAgreement()
    {
        // Takes a free port by opening and closing a listener on port 0, the same way
        // LocalHttp.FreePrefix does. A local panel on that port answers every request with 403 and
        // a rejected JSON body.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var panel = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        panel.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (panel.IsListening)
            {
                var context = await panel.GetContextAsync();
                // Path and body are stored together under a lock, because the test reads the list
                // from its own thread.
                using (var reader = new StreamReader(context.Request.InputStream)) lock (requests) requests.Add(context.Request.Url!.AbsolutePath + " " + reader.ReadToEnd());
                var body = Encoding.UTF8.GetBytes("{\"success\":false,\"status\":\"Rejected\",\"enabled\":false,\"userName\":\"\",\"errorMessage\":\"reddedildi\"}");
                context.Response.StatusCode = 403;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        using var server = new ServerFactory();
        // UseSetting points CloudBackup:PanelBaseUrl at the local listener, and only for this
        // derived host's client.
        var client = server.WithWebHostBuilder(b => b.UseSetting("CloudBackup:PanelBaseUrl", $"http://127.0.0.1:{port}")).CreateClient();

        // Without agreement the page shows the agreement message.
        var local = await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/BulutYedekTalebiOlustur", Fields("sozlesmeKabul", "false"))).Content.ReadAsStringAsync();
        Assert.Contains("sozlesme metnini kabul etmelisiniz", local);
        var refused = await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/BulutYedekTalebiOlustur", Fields("sozlesmeKabul", "true"))).Content.ReadAsStringAsync();

        // The 403 is shown as a failure carrying its status code, not as the message for a request
        // that reached the panel.
        Assert.Contains("Talep panele ulasamadi.", refused);
        Assert.Contains("(HTTP 403)", refused);
        Assert.DoesNotContain("Talebiniz lisans paneline ulasti", refused);
        // The panel did receive the request, on /api/cloud-backup/request, with consent true in
        // its JSON body.
        lock (requests) Assert.Contains(requests, r => r.StartsWith("/api/cloud-backup/request ") && r.Contains("\"consent\":true"));
        panel.Stop();
    }

    [Fact]
    public async Task OperationLogPage_ListsEntriesOfThePeriodMatchingTheSearch()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var log = factory.Services.GetRequiredService<AppOperationLogService>();
        // A fresh marker as the search term keeps log entries written by other code out of the
        // results.
        var marker = Guid.NewGuid().ToString("N");
        await log.WriteAsync(new AppOperationLogEntry { Timestamp = DateTime.Now, Method = "GET", Path = "/bugun", StatusCode = 200, Details = marker });
        // Dated three days back, so it falls outside the daily period but inside the weekly one.
        await log.WriteAsync(new AppOperationLogEntry { Timestamp = DateTime.Now.AddDays(-3), Method = "GET", Path = "/gecen-hafta", StatusCode = 200, Details = marker });

        var today = await client.GetStringAsync($"/Loglar/Yedek?period=gunluk&search={marker}");
        var week = await client.GetStringAsync($"/Loglar/Yedek?period=haftalik&search={marker}");

        Assert.Contains("/bugun", today);
        Assert.DoesNotContain("/gecen-hafta", today);
        Assert.Contains("/gecen-hafta", week);
        // Searching for a term no entry holds gives the empty-result text.
        Assert.Contains("kayıt bulunamadı", await client.GetStringAsync($"/Loglar/Yedek?period=aylik&search=yok-{marker}"));
    }

    [Fact]
    public async Task MobileAccess_LocalCodeShowsAndRenews_PairsDevice_AndRemoteCodeNeedsRegistry()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // Picks the six digits in the span that follows the Eslestirme Kodu label.
        string Code(string page) => Regex.Match(page, "Eslestirme Kodu:</strong>\\s*<span class=\"fs-5 ms-2\">(\\d{6})</span>").Groups[1].Value;

        var first = Code(await client.GetStringAsync("/Ayarlar"));
        // Renewal must produce a different six-digit code. The first one is refused by PairDevice
        // further down.
        var renewed = await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/YenileMobilEslestirmeKodu", [])).Content.ReadAsStringAsync();
        Assert.Matches("^\\d{6}$", first);
        Assert.NotEqual(first, Code(renewed));
        // The default configuration leaves the pairing registry disabled, so the remote-code post
        // shows the disabled message.
        Assert.Contains("Pairing registry devre disi.", await (await client.PostFormAsync("/Ayarlar", "/Ayarlar/MobilErisimPairingKoduOlustur", [])).Content.ReadAsStringAsync());
        // A registry answering with no JSON (here an empty 404) gives a failed code on the page, not an error page.
        using (var unreadable = factory.WithWebHostBuilder(builder => builder.UseSetting("PairingRegistry:IsEnabled", "true").UseSetting("PairingRegistry:RegistryBaseUrl", "http://127.0.0.1:7109/yok/")
            .ConfigureTestServices(services => services.AddHttpClient("PairingRegistryClientService").ConfigurePrimaryHttpMessageHandler(() => factory.Server.CreateHandler()))))
            Assert.Equal(HttpStatusCode.OK, (await unreadable.CreateClient().PostFormAsync("/Ayarlar", "/Ayarlar/MobilErisimPairingKoduOlustur", [])).StatusCode);

        var access = factory.Services.GetRequiredService<MobileAccessService>();
        // The first code was replaced by the renewal, so pairing with it fails.
        Assert.False(access.PairDevice(first, "telefon-1", "Kasa Telefonu", "app").IsSuccess);
        var paired = access.PairDevice(Code(renewed), "telefon-1", "Kasa Telefonu", "app");
        Assert.True(paired.IsSuccess);
        // A new MobileAccessService built from the same host environment still validates the
        // token. The pairing therefore outlives the instance that created it.
        var restarted = new MobileAccessService(factory.Services.GetRequiredService<IHostEnvironment>());
        Assert.Equal("telefon-1", restarted.ValidateAccessToken(paired.AccessToken).DeviceFingerprint);
        Assert.Contains("Kasa Telefonu", await client.GetStringAsync("/Ayarlar"));

        // After the device is removed from the page, the shared service no longer accepts its
        // token.
        var removed = await client.PostFormAsync("/Ayarlar", "/Ayarlar/SilMobilEslestirilmisCihaz", Fields("deviceFingerprint", "telefon-1"));
        Assert.Contains("Eslestirilmis cihaz silindi.", await removed.Content.ReadAsStringAsync());
        Assert.False(access.ValidateAccessToken(paired.AccessToken).IsValid);
    }

    [Fact]
    public void ServerSession_IsReadOnlyWhenStampHardwareProgramAndExpiryHold()
    {
        // Each Write call signs pipe-joined fields with HMAC-SHA256 under the key file, writes the
        // JSON, and loads it back. A failed check shows up as a payload whose CustomerId is null.
        var folder = Directory.CreateTempSubdirectory("perakende-session-").FullName;
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(Path.Combine(folder, "server-session.key"), key);
        var hash = ServerSessionProtector.ComputeHardwareIdHash(" cpu-1 ");
        // The hash of " cpu-1 " equals SHA-256 of "CPU-1" in upper-case hex, so the id is trimmed
        // and upper-cased before hashing.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("CPU-1"))), hash);
        ServerSessionPayload Write(string program, string expire, string userName, string? stampUserName = null)
        {
            // stampUserName lets the signature cover a different user name from the one written
            // into the JSON, which breaks the stamp.
            var text = $"7|8|9|{program}|{expire}|cpu-1|{hash}||0|{stampUserName ?? userName}|0";
            var stamp = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text)));
            File.WriteAllText(Path.Combine(folder, "server-session.json"),
                $"{{\"CustomerId\":7,\"UserId\":8,\"LicenseId\":9,\"ProgramName\":\"{program}\",\"ExpireDate\":\"{expire}\",\"HardwareId\":\"cpu-1\",\"HardwareIdHash\":\"{hash}\",\"IssuedAt\":null,\"IsUnlimited\":false,\"UserName\":\"{userName}\",\"CloudBackupEnabled\":false,\"Stamp\":\"{stamp}\"}}");
            return ServerSessionProtector.Load(folder, "CPU-1");
        }
        // Seven fraction digits with the invariant culture give the same text on any machine
        // culture.
        var future = DateTime.Today.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);

        // All checks hold, so the stored customer id 7 comes back.
        Assert.Equal(7, Write("PerakendeTakip", future, "ali").CustomerId);
        // The user name in the JSON differs from the signed one. Load rejects the file and leaves
        // it as server-session.json.invalid, as the next line checks.
        Assert.Null(Write("PerakendeTakip", future, "veli", stampUserName: "ali").CustomerId);
        Assert.True(File.Exists(Path.Combine(folder, "server-session.json.invalid")));
        // A different program name is refused even though the signature matches.
        Assert.Null(Write("BaskaProgram", future, "ali").CustomerId);
        // An expiry of yesterday is refused.
        Assert.Null(Write("PerakendeTakip", DateTime.Today.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), "ali").CustomerId);
        // A valid file is written again, so the final load fails only on the hardware id, CPU-2
        // against the signed cpu-1.
        Write("PerakendeTakip", future, "ali");
        Assert.Null(ServerSessionProtector.Load(folder, "CPU-2").CustomerId);
    }
}
