/*
 * Covers the repair-service screens: intake with photos, and draft uploads that create a record
 * only once. It follows the status workflow through delivery, receipt and details, and the service
 * lock on delivered records. It also checks payment-type normalisation on delivery, photo count
 * and format limits, and the edit grant held in the session. Fields turns a flat name, value,
 * name, value list into form pairs. Intake supplies a complete intake form with the IMEI chosen by
 * the test. AddService seeds records directly so workflow tests can skip the form. The grant test
 * runs ServisGeciciYetkiService alone over a DefaultHttpContext and MemorySession.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Tests;

public class ServisTests
{
    /// <summary>
    /// A small data URL used wherever a valid photo is needed. DecodeImage turns it into its 8
    /// bytes.
    /// </summary>
    private static readonly string Jpeg = "data:image/jpeg;base64," + Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 0xFF, 0xD9 });

    /// <summary>
    /// Chunk(2) pairs each name with the value after it, so the list must have an even count.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Fields(params string[] pairs) =>
        pairs.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1]));

    private static string[] Intake(string imei) =>
        ["MusteriAd", "Ali Veli", "Telefon", "0555 000 11 22", "Marka", "Samsung", "Model", "A52", "IMEI", imei, "Ariza", "Ekran kirik", "Ucret", "500"];

    /// <summary>
    /// By default the record is waiting, has no current account and has a zero total. The Id is
    /// read only after WithDb returns.
    /// </summary>
    private static int AddService(ServerFactory factory, string durum = "Beklemede", int? cariId = null, decimal toplam = 0)
    {
        var servis = new Servis { MusteriAd = "Ayse", Telefon = "1", Marka = "Apple", Model = "X", Cihaz = "Apple X", IMEI = "111111111111111", Ariza = "Pil", Durum = durum, CariId = cariId, ToplamUcret = toplam, GirisTarihi = DateTime.Now };
        factory.WithDb(db => db.Servisler.Add(servis));
        return servis.Id;
    }

    [Fact]
    public async Task Intake_SavesRecordWithTwoPhotos_AndRefuses14DigitImei()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // A 14-digit IMEI is refused before anything is stored, even with a photo attached.
        var refused = await (await client.PostFormAsync("/Servis/Create", "/Servis/Create", Fields([.. Intake("12345678901234"), "kabulFotograflari", Jpeg]))).Content.ReadAsStringAsync();
        Assert.Contains("IMEI alani sadece 15 haneli sayi olmalidir.", refused);
        Assert.Equal(0, factory.Query(db => db.Servisler.Count()));

        var list = await (await client.PostFormAsync("/Servis/Create", "/Servis/Create", Fields([.. Intake("123456789012345"), "kabulFotograflari", Jpeg, "kabulFotograflari", Jpeg]))).Content.ReadAsStringAsync();
        // Record numbers are SRV- followed by the id padded to six digits.
        Assert.Contains("SRV-000001", list);
        var photos = factory.Query(db => db.ServisFotograflari.ToList());
        Assert.Equal(2, photos.Count(x => x.Asama == "Kabul" && x.ServisId == 1));
        // Each intake photo is written as a .jpg file in a folder named after the record id, under
        // ServisFotograflari in the factory root.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(factory.Root, "ServisFotograflari", "1"), "*.jpg").Length);
        // Cihaz is built from Marka and Model joined by a space.
        Assert.Equal("Samsung A52", factory.Query(db => db.Servisler.Single()).Cihaz);
    }

    [Fact]
    public async Task DraftUpload_CreatesOnce_ThenPhotosArriveOneByOne()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var draft = Guid.NewGuid().ToString("N");

        // With a fotoTaslakId, the create action answers with JSON holding the new id instead of a
        // page.
        var first = await (await client.PostFormAsync("/Servis/Create", "/Servis/Create", Fields([.. Intake("123456789012345"), "fotoTaslakId", draft]))).Content.ReadAsStringAsync();
        var again = await (await client.PostFormAsync("/Servis/Create", "/Servis/Create", Fields([.. Intake("123456789012345"), "fotoTaslakId", draft]))).Content.ReadAsStringAsync();
        Assert.Equal("{\"id\":1}", first);
        // Posting the same draft again returns the same id and creates no second record.
        Assert.Equal(first, again);
        // FotografKayitOnayi answers with the same JSON when asked by draft id, so a client can
        // confirm that the record exists.
        Assert.Equal(first, await client.GetStringAsync("/Servis/FotografKayitOnayi/" + draft));

        var aktarim = Guid.NewGuid().ToString("N");
        // The same aktarimId is posted twice, but only one photo is stored, so a repeated upload
        // is not duplicated.
        for (var i = 0; i < 2; i++)
            Assert.True((await client.PostFormAsync("/Servis/Create", "/Servis/FotografEkle", Fields("servisId", "1", "asama", "Kabul", "image", Jpeg, "fotoTaslakId", draft, "aktarimId", aktarim))).IsSuccessStatusCode);
        Assert.Equal(1, factory.Query(db => db.ServisFotograflari.Count()));
        Assert.Equal(1, factory.Query(db => db.Servisler.Count()));
    }

    [Fact]
    public async Task Workflow_Search_Status_Operations_Delivery_Receipt_Details_Photos_Delete()
    {
        using var factory = new ServerFactory();
        // Runs in Turkish, the culture in which the comma amount 400,50 below is a decimal.
        factory.InTurkish();
        var client = factory.CreateClient();
        var id = AddService(factory);
        var other = AddService(factory);
        // Renaming the second record gives the search a name that only this record matches.
        factory.WithDb(db => db.Servisler.Find(other)!.MusteriAd = "Zeynep");
        Task<HttpResponseMessage> Post(string url, params string[] fields) => client.PostFormAsync("/Servis", url, Fields(fields));

        var found = await client.GetStringAsync("/Servis?q=Zeynep");
        Assert.Contains($"SRV-{other:000000}", found);
        Assert.DoesNotContain($"SRV-{id:000000}", found);

        await Post("/Servis/DurumGuncelle", "id", $"{id}", "yeniDurum", "Onarimda");
        // DurumGuncelle cannot set Teslim Edildi, because delivery has its own action. The status
        // stays Onarimda.
        Assert.Contains("Gecersiz servis durumu secildi.", await (await Post("/Servis/DurumGuncelle", "id", $"{id}", "yeniDurum", "Teslim Edildi")).Content.ReadAsStringAsync());
        Assert.Equal("Onarimda", factory.Query(db => db.Servisler.Find(id)!.Durum));

        await Post("/Servis/IslemEkle", "servisId", $"{id}", "aciklama", "Ekran degisimi", "ucret", "400,50");
        await Post("/Servis/IslemEkle", "servisId", $"{id}", "aciklama", "Temizlik", "ucret", "150");
        var islemler = await client.GetStringAsync($"/Servis/Islemler/{id}");
        Assert.Contains("Temizlik", islemler);
        // The fee field must be a text field. A number field would post 400.50 regardless of the
        // server's format.
        Assert.Contains("<input type=\"text\" name=\"ucret\"", islemler); // a number field would post "400.50" whatever the server's format
        var temizlik = factory.Query(db => db.ServisIslemleri.Single(x => x.Aciklama == "Temizlik").Id);
        // Deleting an operation answers with script that reopens the operations list for that
        // record.
        Assert.Contains($"islemleriAc({id});", await (await Post($"/Servis/IslemSil/{temizlik}")).Content.ReadAsStringAsync());
        await Post($"/Servis/DurumHazir/{id}");
        var hazir = factory.Query(db => db.Servisler.Find(id)!);
        // With Temizlik gone only 400,50 remains, and DurumHazir sets the record total from its
        // operations: 400.50.
        Assert.Equal(("Hazir", 400.50m), (hazir.Durum, hazir.ToplamUcret));

        Assert.True((await Post("/Servis/FotografEkle", "servisId", $"{id}", "asama", "Bitis", "image", Jpeg)).IsSuccessStatusCode);
        var foto = factory.Query(db => db.ServisFotograflari.Single().Id);
        Assert.Contains($"/Servis/Fotograf/{foto}", await client.GetStringAsync($"/Servis/Islemler/{id}"));

        // A cash delivery books a sale with source Servis, linked through ServisId, for the
        // service total.
        await Post("/Servis/DurumTeslim", "id", $"{id}", "odemeTipi", "Nakit", "teslimTipi", "Kendisi");
        var satis = factory.Query(db => db.Satislar.Single());
        Assert.Equal(("Servis", id, "Nakit", 400.50m), (satis.Kaynak, satis.ServisId, satis.OdemeTipi, satis.Toplam));
        Assert.Contains("Ekran degisimi", await client.GetStringAsync($"/Servis/Fis/{id}"));
        var detay = await client.GetStringAsync($"/Servis/Detay/{id}");
        Assert.Contains($"src=\"/Servis/Fotograf/{foto}\"", detay);
        Assert.Contains("Teslim Edildi", detay);
        Assert.Equal("image/jpeg", (await client.GetAsync($"/Servis/Fotograf/{foto}")).Content.Headers.ContentType!.MediaType);
        // Once the record is delivered, its completion photo cannot be deleted.
        // CompletionPhoto_IsDeleted_WithItsFile shows that deleting works before delivery.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post($"/Servis/FotografSil/{foto}")).StatusCode);

        // A delivered record cannot be deleted. The other record, still waiting, is deleted, so
        // only id remains.
        Assert.Contains("Teslim veya iade edilmis servis kaydi silinemez.", await (await Post($"/Servis/Sil/{id}")).Content.ReadAsStringAsync());
        await Post($"/Servis/Sil/{other}");
        Assert.Equal(new[] { id }, factory.Query(db => db.Servisler.Select(x => x.Id).ToArray()));
    }

    [Fact]
    public async Task CompletionPhoto_IsDeleted_WithItsFile()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var id = AddService(factory);
        await client.PostFormAsync("/Servis", "/Servis/FotografEkle", Fields("servisId", $"{id}", "asama", "Bitis", "image", Jpeg));
        var foto = factory.Query(db => db.ServisFotograflari.Single().Id);

        // Before delivery, deleting the photo removes both its row and its file on disk.
        Assert.True((await client.PostFormAsync("/Servis", $"/Servis/FotografSil/{foto}", [])).IsSuccessStatusCode);
        Assert.Equal(0, factory.Query(db => db.ServisFotograflari.Count()));
        Assert.Empty(Directory.GetFiles(Path.Combine(factory.Root, "ServisFotograflari", $"{id}")));
    }

    [Fact]
    public async Task DeliveredRecord_EditIsRefused_UntilServiceLockPasswordIsGiven()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // Seeded as already delivered, so editing it needs the lock.
        var id = AddService(factory, ServisDurumHelper.TeslimEdildi);

        // With no lock password set, the edit page says that no lock is defined.
        Assert.Contains("Servis kilidi tanimli degil", await client.GetStringAsync($"/Servis/Edit/{id}"));
        await client.PostFormAsync("/Ayarlar", "/Ayarlar/KaydetServisKilidi", Fields("ServisKilidi.YeniSifre", "gizli123", "ServisKilidi.SifreTekrar", "gizli123",
            "ServisKilidi.GuvenlikSorusu", "Renk?", "ServisKilidi.GuvenlikCevabi", "mavi"));

        var wrong = await (await client.PostFormAsync($"/Servis/YetkiliAc/{id}", "/Servis/YetkiliAc", Fields("ServisId", $"{id}", "ServisKilitSifresi", "yanlis"))).Content.ReadAsStringAsync();
        Assert.Contains("Sifre hatali.", wrong);
        // A wrong password grants nothing.
        Assert.Contains("Bu kayit icin yetkiniz yok.", await client.GetStringAsync($"/Servis/Edit/{id}"));

        await client.PostFormAsync($"/Servis/YetkiliAc/{id}", "/Servis/YetkiliAc", Fields("ServisId", $"{id}", "ServisKilitSifresi", "gizli123"));
        Assert.Contains("Servis Kaydi Duzenle", await client.GetStringAsync($"/Servis/Edit/{id}"));
        // The grant lives in this client's session. A new client without those cookies is still
        // refused.
        Assert.Contains("Bu kayit icin yetkiniz yok.", await factory.CreateClient().GetStringAsync($"/Servis/Edit/{id}"));

        var saved = await client.PostFormAsync($"/Servis/Edit/{id}", $"/Servis/Edit/{id}", Fields("Id", $"{id}", "MusteriAd", "Ayse Kaya", "Telefon", "1",
            "Marka", "Apple", "Model", "X", "IMEI", "111111111111111", "Ariza", "Pil", "Ucret", "250"));
        Assert.Contains("Servis kaydi guncellendi.", await saved.Content.ReadAsStringAsync());
        Assert.Equal("Ayse Kaya", factory.Query(db => db.Servisler.Find(id)!.MusteriAd));
        // Raising the fee after delivery books one TeslimSonrasiUcretArtisi finance entry.
        Assert.Equal("TeslimSonrasiUcretArtisi", factory.Query(db => db.ServisFinansHareketleri.Single().HareketTipi));
        // Once the edit is saved the grant is used up, and the page is refused again.
        Assert.Contains("Bu kayit icin yetkiniz yok.", await client.GetStringAsync($"/Servis/Edit/{id}"));
    }

    [Fact]
    public async Task CameraStart_AnswersWithItsMessage_OnlyToThisPcsDesktop()
    {
        using var factory = new ServerFactory();
        // LoopbackFilter makes every request appear to come from this machine.
        var loopback = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IStartupFilter>(new LoopbackFilter())));
        var client = loopback.CreateClient();
        // The antiforgery token is scraped from the create page and sent in the
        // RequestVerificationToken header.
        var token = System.Text.RegularExpressions.Regex.Match(await client.GetStringAsync("/Servis/Create"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        HttpRequestMessage Start(bool terminal)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/Servis/KameraBaslat") { Content = new FormUrlEncodedContent(Fields("command", "start")) };
            request.Headers.Add("RequestVerificationToken", token);
            if (terminal) request.Headers.Add("X-Terminal-Code", "T1");
            return request;
        }

        var answer = await client.SendAsync(Start(false));
        var error = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString();
        // The message and 400 status are only asserted when not running on Windows.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(("DroidCam Windows masaustu uygulamasinda kullanilir.", HttpStatusCode.BadRequest), (error, answer.StatusCode));
        // With an X-Terminal-Code header the call is refused with 403, even from loopback.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Start(true))).StatusCode);
    }

    private sealed class LoopbackFilter : IStartupFilter
    {
        /// <summary>
        /// The middleware is inserted ahead of the app's own pipeline, so the address is set before
        /// anything reads it.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, following) => { context.Connection.RemoteIpAddress = IPAddress.Loopback; return following(context); });
            next(app);
        };
    }

    [Fact]
    public async Task Delivery_NormalisesPaymentType_AndDebitsTheCurrentAccount()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var cari = new Cari { AdSoyad = "Cari Musteri", AktifMi = true, OlusturmaTarihi = DateTime.Now };
        factory.WithDb(db => db.Cariler.Add(cari));
        // Each payment name is delivered on its own record with a total of 100. Only the Cari
        // record is linked to the account.
        var odemeler = new[] { "Pesin", "KrediKarti", "EFT", "Bilinmeyen", "Cari" };
        foreach (var odeme in odemeler)
        {
            var id = AddService(factory, cariId: odeme == "Cari" ? cari.Id : null, toplam: 100);
            await client.PostFormAsync("/Servis", "/Servis/DurumTeslim", Fields("id", $"{id}", "odemeTipi", odeme, "teslimTipi", "Kendisi"));
        }

        // On account needs a linked current account: without one the delivery is refused and nothing is booked.
        var cariSiz = AddService(factory, toplam: 100);
        Assert.Contains("Cari hesaba teslim icin servis kaydina bir cari baglanmalidir.", await (await client.PostFormAsync("/Servis", "/Servis/DurumTeslim",
            Fields("id", $"{cariSiz}", "odemeTipi", "Cari", "teslimTipi", "Kendisi"))).Content.ReadAsStringAsync());
        // The refused record stays Beklemede.
        Assert.Equal("Beklemede", factory.Query(db => db.Servisler.Find(cariSiz)!.Durum));

        // Pesin maps to Nakit, KrediKarti to Kart, and EFT to Havale, and an unknown name falls
        // back to Nakit. The Cari delivery books no sale, so there are four sales.
        Assert.Equal(new[] { "Nakit", "Kart", "Havale", "Nakit" }, factory.Query(db => db.Satislar.OrderBy(x => x.Id).Select(x => x.OdemeTipi).ToArray()));
        var hareket = factory.Query(db => db.CariHareketler.Single());
        // The Cari delivery instead debits the account by 100 as ServisBorc. The fifth record's
        // number, SRV-000005, becomes the document number.
        Assert.Equal((cari.Id, CariIslemTuru.ServisBorc, 100m, "SRV-000005"), (hareket.CariId, hareket.IslemTuru, hareket.Tutar, hareket.EvrakNo));
        // TeslimOdemeTipi keeps the normalised name, Cari for the account delivery, and null for
        // the refused record.
        Assert.Equal(new[] { "Nakit", "Kart", "Havale", "Nakit", "Cari", null }, factory.Query(db => db.Servisler.OrderBy(x => x.Id).Select(x => x.TeslimOdemeTipi).ToArray()));
    }

    [Fact]
    public async Task Delivery_OfReturnProcess_ClosesAsReturned_AndBaskasiNeedsAName()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var id = AddService(factory, ServisDurumHelper.ParcaBekleniyor);

        // Handing the device to someone else needs a name, and a blank of spaces counts as no
        // name.
        Assert.Contains("Baskasina teslim icin ad soyad girilmelidir.", await (await client.PostFormAsync("/Servis", "/Servis/DurumTeslim",
            Fields("id", $"{id}", "odemeTipi", "Nakit", "teslimTipi", "Baskasi", "teslimAlanAdSoyad", " "))).Content.ReadAsStringAsync());
        await client.PostFormAsync("/Servis", "/Servis/DurumTeslim", Fields("id", $"{id}", "odemeTipi", "Nakit", "teslimTipi", "Baskasi", "teslimAlanAdSoyad", "Mehmet"));
        // A later status change does not reopen the record, so it stays closed as returned.
        await client.PostFormAsync("/Servis", "/Servis/DurumGuncelle", Fields("id", $"{id}", "yeniDurum", "Onarimda"));

        var servis = factory.Query(db => db.Servisler.Find(id)!);
        // Delivery while waiting for parts closes the record as IadeEdildi, not as delivered.
        Assert.Equal((ServisDurumHelper.IadeEdildi, "Baskasi", "Mehmet"), (servis.Durum, servis.TeslimTipi, servis.TeslimAlanAdSoyad));
    }

    [Fact]
    public async Task PhotoLimits_CountSizeAndJpegDataUrl()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // Nine intake photos, one over the limit of eight.
        var nine = Intake("123456789012345").Concat(Enumerable.Range(0, 9).SelectMany(_ => new[] { "kabulFotograflari", Jpeg })).ToArray();
        Assert.Contains("En fazla 8 kabul fotografi eklenebilir.", await (await client.PostFormAsync("/Servis/Create", "/Servis/Create", Fields(nine))).Content.ReadAsStringAsync());

        var id = AddService(factory);
        // Eight Bitis rows are inserted directly, with no files, to fill that stage.
        factory.WithDb(db => db.ServisFotograflari.AddRange(Enumerable.Range(0, 8).Select(i => new ServisFotograf { ServisId = id, Asama = "Bitis", DosyaAdi = $"{i}.jpg", Ekleyen = "t" })));
        var ninth = await client.PostFormAsync("/Servis", "/Servis/FotografEkle", Fields("servisId", $"{id}", "asama", "Bitis", "image", Jpeg));
        Assert.Contains("Her asamada en fazla 8 fotograf eklenebilir.", await ninth.Content.ReadAsStringAsync());
        // The limit applies per stage: a Kabul photo is still accepted.
        Assert.True((await client.PostFormAsync("/Servis", "/Servis/FotografEkle", Fields("servisId", $"{id}", "asama", "Kabul", "image", Jpeg))).IsSuccessStatusCode);

        // One byte over MaxImageBytes. Jpeg's leading and trailing byte pairs are copied in, so
        // size is the only reason left to refuse it.
        var big = new byte[ServisFotografService.MaxImageBytes + 1];
        (big[0], big[1], big[^2], big[^1]) = (0xFF, 0xD8, 0xFF, 0xD9);
        Assert.Throws<InvalidOperationException>(() => ServisFotografService.DecodeImage("data:image/jpeg;base64," + Convert.ToBase64String(big)));
        // A png data URL prefix is refused, even over the same bytes.
        Assert.Throws<InvalidOperationException>(() => ServisFotografService.DecodeImage(Jpeg.Replace("jpeg", "png")));
        // A jpeg prefix over bytes that do not begin like Jpeg's is refused as well.
        Assert.Throws<InvalidOperationException>(() => ServisFotografService.DecodeImage("data:image/jpeg;base64," + Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 0 })));
        Assert.Equal(8, ServisFotografService.DecodeImage(Jpeg).Length);
    }

    [Fact]
    public void Grant_LastsTenMinutesForItsRecord_AndExpires()
    {
        var context = new DefaultHttpContext { Session = new MemorySession() };
        var yetki = new ServisGeciciYetkiService(new HttpContextAccessor { HttpContext = context });

        yetki.Grant(7);
        Assert.True(yetki.HasAccess(7));
        Assert.False(yetki.HasAccess(8));
        var bitis = JsonSerializer.Deserialize<Dictionary<int, DateTime>>(context.Session.GetString("ServisGeciciYetkiler")!)![7];
        // The session holds a JSON dictionary from record id to a UTC expiry set ten minutes
        // ahead.
        Assert.InRange(bitis - DateTime.UtcNow, TimeSpan.FromMinutes(9.9), TimeSpan.FromMinutes(10));

        // An expired entry denies access and is removed, leaving an empty dictionary in the
        // session.
        context.Session.SetString("ServisGeciciYetkiler", JsonSerializer.Serialize(new Dictionary<int, DateTime> { [7] = DateTime.UtcNow.AddSeconds(-1) }));
        Assert.False(yetki.HasAccess(7));
        Assert.Equal("{}", context.Session.GetString("ServisGeciciYetkiler"));
    }

    /// <summary>
    /// A dictionary-backed ISession, so session reads and writes work without session middleware.
    /// </summary>
    private sealed class MemorySession : ISession
    {
        private readonly Dictionary<string, byte[]> _values = new();
        public bool IsAvailable => true;
        public string Id => "test";
        public IEnumerable<string> Keys => _values.Keys;
        public void Clear() => _values.Clear();
        public Task CommitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void Remove(string key) => _values.Remove(key);
        public void Set(string key, byte[] value) => _values[key] = value;
        public bool TryGetValue(string key, out byte[] value) => _values.TryGetValue(key, out value!);
    }
}
