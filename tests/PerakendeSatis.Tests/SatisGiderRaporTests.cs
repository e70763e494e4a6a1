/*
 * Covers till sales, USD pricing from a live rate feed, the sales history with cancellation,
 * expense entry, and the cash, best-seller, stock and expense reports, all through the in-process
 * server. Sell posts a JSON list of lines to SatisKaydet and reads back the JSON answer. The till
 * page depends on that answer's basarili, satisId and mesaj fields. The USD test starts its own
 * small Socket.IO server and points the app's feed at it. It then polls until the app reports the
 * quote as available before selling.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;

namespace PerakendeSatis.Tests;

public class SatisGiderRaporTests
{
    /// <summary>
    /// Pages are HTML-decoded first, so assertions can use plain text such as ₺ and Turkish letters
    /// that the views may write as entities.
    /// </summary>
    static async Task<string> Page(HttpClient client, string url) => WebUtility.HtmlDecode(await client.GetStringAsync(url));

    static async Task<JsonElement> Sell(HttpClient client, string query, object lines)
        => await (await client.PostAsJsonAsync("/Satis/SatisKaydet?" + query, lines)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// The line total is adet times fiyat, for example 2 x 150 = 300, matching the line shape the
    /// till posts.
    /// </summary>
    static object Line(int urunId, int adet, decimal fiyat) => new { UrunId = urunId, Adet = adet, Fiyat = fiyat, Toplam = adet * fiyat };

    [Fact]
    public async Task TillSale_StoresLinesDropsStockAndOpensReceipt_EmptyCartRefused()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        factory.WithDb(db =>
        {
            db.Ayarlar.Add(new Ayar { FirmaAdi = "Deneme Telefon", FisMesaj = "Yine bekleriz" });
            db.Urunler.AddRange(new Urun { Ad = "Kilif", AlisFiyat = 50, SatisFiyat = 150, Stok = 10 }, new Urun { Ad = "Kablo", AlisFiyat = 40, SatisFiyat = 120, Stok = 5 });
        });
        // The till page reads the names SatisKaydet answers with.
        Assert.Contains("data.basarili", await client.GetStringAsync("/Satis"));

        // Products 1 and 2 are the two just seeded. The sale is 2 x 150 + 1 x 120, which gives the
        // 420 checked below.
        var result = await Sell(client, "odemeTipi=Nakit", new[] { Line(1, 2, 150), Line(2, 1, 120) });

        Assert.True(result.GetProperty("basarili").GetBoolean());
        var id = result.GetProperty("satisId").GetInt32();
        var satis = factory.Query(db => db.Satislar.Include(x => x.Kalemler).Single(x => x.Id == id));
        Assert.Equal(420, satis.Toplam);
        // Each line stores the product's AlisFiyat at the time of sale as BirimMaliyet: 50 for
        // Kilif and 40 for Kablo.
        Assert.Equal(new[] { 50m, 40m }, satis.Kalemler.OrderBy(x => x.UrunId).Select(x => x.BirimMaliyet!.Value));
        // Stock drops from 10 to 8 (two sold) and from 5 to 4 (one sold).
        Assert.Equal(new[] { 8, 4 }, factory.Query(db => db.Urunler.OrderBy(x => x.Id).Select(x => x.Stok).ToArray()));
        var fis = await Page(client, $"/Satis/Fis/{id}");
        Assert.Contains("Deneme Telefon", fis);
        Assert.Contains("Yine bekleriz", fis);

        // An empty cart is answered with basarili false and a message in mesaj, not with an error
        // status.
        var empty = await Sell(client, "odemeTipi=Nakit", Array.Empty<object>());
        Assert.False(empty.GetProperty("basarili").GetBoolean());
        Assert.Equal("Sepet boş.", empty.GetProperty("mesaj").GetString());
    }

    [Fact]
    public async Task TillSale_SplitLinesOverStockAreRefusedAndNothingChanges()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        factory.WithDb(db => db.Urunler.Add(new Urun { Ad = "Kilif", SatisFiyat = 150, Stok = 5 }));

        // Two lines for the same product ask for 3 + 4 = 7 units against stock of 5. Either line
        // alone would fit, so the stock check has to add up all lines for a product.
        var result = await Sell(client, "odemeTipi=Nakit", new[] { Line(1, 3, 150), Line(1, 4, 150) });

        Assert.Equal("Kilif için yeterli stok yok.", result.GetProperty("mesaj").GetString());
        // After the refusal, stock is unchanged and no sale row exists, so a refused sale writes
        // nothing at all.
        Assert.Equal(5, factory.Query(db => db.Urunler.Single().Stok));
        Assert.Equal(0, factory.Query(db => db.Satislar.Count()));
    }

    [Fact]
    public async Task UsdSale_IsPricedAndCostedAtTheFeedQuote_AndRefusedWithoutQuote()
    {
        await using var feed = await StartFeedAsync("41.20", "41.35");
        using var factory = new ServerFactory { FeedUrl = feed.Urls.Single().Replace("http://", "ws://") + "/socket.io/?EIO=4&transport=websocket" };
        var client = factory.CreateClient();
        // This product is priced only in USD, so its TRY price and cost can only come from a
        // quote.
        factory.WithDb(db => db.Urunler.Add(new Urun { Ad = "Kulaklik", Stok = 4, FiyatParaBirimi = "USD", UsdAlisFiyat = 10, UsdSatisFiyat = 15 }));
        JsonElement kurlar = default;
        // Polls up to 50 times, 100 ms apart, until Kurlar reports the quote as available. The
        // feed frame reaches the app asynchronously after it connects, so there is no fixed moment
        // to wait for.
        for (var i = 0; i < 50 && !(kurlar.ValueKind == JsonValueKind.Object && kurlar.GetProperty("available").GetBoolean()); i++, await Task.Delay(100))
            kurlar = await client.GetFromJsonAsync<JsonElement>("/Satis/Kurlar");
        // The sell side of the quote, 41.35, is the rate the sale uses.
        Assert.Equal(41.35m, kurlar.GetProperty("quotes").GetProperty("USD").GetProperty("sell").GetDecimal());
        var quoteId = kurlar.GetProperty("quoteId").GetString();

        // Without a quoteId, the USD sale is refused.
        Assert.False((await Sell(client, "odemeTipi=Kart", new[] { Line(1, 1, 620.25m) })).GetProperty("basarili").GetBoolean());
        // With the quoteId, one unit is 15 USD x 41.35 = 620.25 TRY, and two units make 1240.50.
        Assert.True((await Sell(client, $"odemeTipi=Kart&quoteId={quoteId}", new[] { Line(1, 2, 620.25m) })).GetProperty("basarili").GetBoolean());

        var kalem = factory.Query(db => db.SatisKalemleri.Single());
        // Cost uses the same rate: 10 USD x 41.35 = 413.50. The applied rate is stored on the
        // line.
        Assert.Equal((41.35m, 413.50m, 620.25m, 1240.50m), (kalem.UygulananUsdKur!.Value, kalem.BirimMaliyet!.Value, kalem.Fiyat, kalem.Toplam));
        // Stock drops from 4 to 2. The refused sale before this took nothing.
        Assert.Equal(2, factory.Query(db => db.Urunler.Single().Stok));
    }

    [Fact]
    public async Task SalesHistory_FiltersProductAndDeviceSales_CancelRestoresStock()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        factory.WithDb(db =>
        {
            var urun = new Urun { Ad = "Kilif", SatisFiyat = 150, Stok = 3 };
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Nakit", Kaynak = "Urun", Toplam = 300, Kalemler = { new SatisKalem { Urun = urun, Adet = 2, Fiyat = 150, Toplam = 300 } } });
            var stok = new CihazStok { IMEI1 = "351234567890123", Tedarikci = "Tekno", StokDurumu = CihazStokDurumu.Satildi, GirisTarihi = DateTime.Now };
            var cihaz = new CihazUrun { UrunAdi = "Galaxy A55", Marka = "Samsung", Model = "A55", OlusturmaTarihi = DateTime.Now, Stoklar = { stok } };
            // The device sale links to the same CihazStok row, which has already been marked sold.
            db.CihazSatislari.Add(new CihazSatis { CihazUrun = cihaz, CihazStok = stok, SatisTarihi = DateTime.Now, SatisFiyati = 15000, AlisFiyati = 12000, Kar = 3000, CihazSatisTipi = CihazSatisTipi.Sifir, OdemeTipi = "Kart" });
        });
        // Today's date in the yyyy-MM-dd form the list's date filters take.
        var bugun = DateTime.Today.ToString("yyyy-MM-dd");

        var hepsi = await Page(client, $"/Satis/Liste?baslangic={bugun}&bitis={bugun}");
        Assert.Contains("Kilif x 2", hepsi);
        Assert.Contains("IMEI1: 351234567890123", hepsi);
        // Device-only filters are used here: sale type Sifir, supplier Tekno, and 4567, a fragment
        // from inside the IMEI. They match the device sale, and the product sale drops out.
        var cihazlar = await Page(client, "/Satis/Liste?cihazSatisTipi=Sifir&tedarikci=Tekno&imeiArama=4567");
        Assert.Contains("Galaxy A55", cihazlar);
        Assert.DoesNotContain("Kilif x 2", cihazlar);
        // Filtering on source Urun hides device sales.
        Assert.DoesNotContain("Galaxy A55", await Page(client, "/Satis/Liste?satisKaynagi=Urun"));
        // A range long in the past matches nothing, so the empty-result message is shown.
        Assert.Contains("Bu filtrelerle satış bulunamadı.", await Page(client, "/Satis/Liste?baslangic=2000-01-01&bitis=2000-01-02"));

        // Cancelling sale 1 answers with the body true. Its two units go back to stock, so 3 + 2 =
        // 5, and the default list no longer shows it.
        Assert.Equal("true", await (await client.PostAsync("/Satis/Iptal/1", null)).Content.ReadAsStringAsync());
        Assert.Equal(5, factory.Query(db => db.Urunler.Single().Stok));
        Assert.DoesNotContain("Kilif x 2", await Page(client, "/Satis/Liste"));
    }

    [Fact]
    public async Task Expenses_AddWithExistingAndNewCategory_ListTodaysTotal_Delete_BlankAmountRefused()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        KeyValuePair<string, string> F(string k, string v) => new(k, v);

        await client.PostFormAsync("/Gider/Create", "/Gider/Create", new[] { F("Kategori", "Kira"), F("Aciklama", "Aralik"), F("TutarInput", "1000") });
        // __yeni__ picks the new-category field. The amount 200,50 TL, with a comma decimal and a
        // currency suffix, is stored as 200.50.
        await client.PostFormAsync("/Gider/Create", "/Gider/Create", new[] { F("Kategori", "__yeni__"), F("YeniKategori", "Temizlik"), F("TutarInput", "200,50 TL") });
        // 12.50 with a dot is stored as 12.50 as well, so both decimal separators are accepted.
        await client.PostFormAsync("/Gider/Create", "/Gider/Create", new[] { F("Kategori", "Kira"), F("TutarInput", "12.50") });
        // A blank amount is refused with the format hint, and no row is saved.
        var blank = await client.PostFormAsync("/Gider/Create", "/Gider/Create", new[] { F("Kategori", "Kira"), F("TutarInput", " ") });

        Assert.Contains("Tutari ornek olarak 200,50", await blank.Content.ReadAsStringAsync());
        var giderler = factory.Query(db => db.Giderler.OrderBy(x => x.Id).ToList());
        // Expenses saved without Aciklama are stored with "-" as their description.
        Assert.Equal(new[] { ("Kira", 1000m, "Aralik"), ("Temizlik", 200.50m, "-"), ("Kira", 12.50m, "-") }, giderler.Select(x => (x.Kategori, x.Tutar, x.Aciklama)));
        // Today's total is 1000 + 200.50 + 12.50 = 1213.
        Assert.Contains($"{1213m:N2} ₺", await Page(client, "/Gider"));
        // The category added above is offered on the next create form.
        Assert.Contains("Temizlik", await Page(client, "/Gider/Create"));

        // A plain link (GET) deletes nothing; the list's Sil button posts its form.
        await client.GetAsync($"/Gider/Delete/{giderler[0].Id}");
        Assert.Equal(3, factory.Query(db => db.Giderler.Count()));
        // Posting the list's form is what deletes the 1000 expense.
        await client.PostFormAsync("/Gider", $"/Gider/Delete/{giderler[0].Id}", []);
        // The total then drops from 1213 to 213.
        Assert.Contains($"{213m:N2} ₺", await Page(client, "/Gider"));
        Assert.Equal(2, factory.Query(db => db.Giderler.Count()));
    }

    [Fact]
    public async Task Reports_KasaByPaymentType_TopSellers_StockWithExcel()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        factory.WithDb(db =>
        {
            var kilif = new Urun { Ad = "Kilif", Barkod = "111", AlisFiyat = 50, SatisFiyat = 150, Stok = 2 };
            // This line carries BirimMaliyet 60, so its cost differs from the product's AlisFiyat
            // of 50.
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Nakit", Kaynak = "Urun", Toplam = 300, Kalemler = { new SatisKalem { Urun = kilif, Adet = 2, Fiyat = 150, Toplam = 300, BirimMaliyet = 60 } } });
            // A line stored before unit costs were kept is costed at the product's AlisFiyat.
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Kart", Kaynak = "Urun", Toplam = 150, Kalemler = { new SatisKalem { Urun = kilif, Adet = 1, Fiyat = 150, Toplam = 150 } } });
        });

        var kasa = await Page(client, "/Rapor/Kasa");
        // Cash and card are shown in separate boxes, 300 and 150. The newline and indentation in
        // the expected text match the view's markup exactly.
        Assert.Contains("<span class=\"label\">Nakit</span>\n        <div class=\"value\">" + $"{300m:N2} ₺", kasa);
        Assert.Contains("<span class=\"label\">Kart</span>\n        <div class=\"value\">" + $"{150m:N2} ₺", kasa);
        // Cost is 2 x 60 + 1 x 50 = 170. The first line uses its stored unit cost, the second
        // falls back to AlisFiyat.
        Assert.Contains($"{170m:N2} ₺", kasa);
        // The one line with no stored cost is counted as estimated.
        Assert.Contains("1 kalem tahmini maliyetli", kasa);
        // Kilif sold 2 + 1 = 3 units for 300 + 150 = 450.
        Assert.Matches(@"<td>Kilif</td>\s*<td>3</td>\s*<td>450\S* ₺", await Page(client, "/Rapor/EnCokSatanlar"));
        // The stock report shows Kilif, with 2 left, as Kritik.
        Assert.Contains("Kritik", await Page(client, "/Rapor/Stok"));

        var excel = await client.GetAsync("/Rapor/StokExcel");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", excel.Content.Headers.ContentType!.MediaType);
        using var workbook = new XLWorkbook(await excel.Content.ReadAsStreamAsync());
        // Row 1 holds headers. Row 2 is Kilif, with its Kritik status in column 4.
        Assert.Equal(("Kilif", "Kritik"), (workbook.Worksheet(1).Cell(2, 1).GetString(), workbook.Worksheet(1).Cell(2, 4).GetString()));
    }

    [Fact]
    public async Task ExpenseReport_PeriodsAndInclusiveCustomRange()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // Forty days back puts this expense outside the daily, weekly and monthly periods but
        // inside all-time.
        var gecen = DateTime.Today.AddDays(-40);
        factory.WithDb(db => db.Giderler.AddRange(
            new Gider { Kategori = "Kira", Tutar = 100, Tarih = DateTime.Now },
            new Gider { Kategori = "Kargo", Tutar = 20, Tarih = gecen.AddHours(23) },
            new Gider { Kategori = "Elektrik", Tutar = 5, Tarih = DateTime.Today.AddDays(-400) }));
        async Task<string> Count(string query) => Regex.Match(await Page(client, "/Rapor/Gider" + query), @"Kayıt Sayısı:</strong> (\d+)").Groups[1].Value;

        // Daily, weekly and monthly each find only today's expense. tum finds all three, including
        // the one from 400 days ago.
        Assert.Equal(new[] { "1", "1", "1", "3" }, new[] { await Count("?donem=gunluk"), await Count("?donem=haftalik"), await Count("?donem=aylik"), await Count("?donem=tum") });
        // The end date is inclusive: a range ending on that day keeps its 23:00 expense.
        Assert.Equal("1", await Count($"?donem=ozel&baslangic={gecen:yyyy-MM-dd}&bitis={gecen:yyyy-MM-dd}"));
        // The start date here is later than the end date, yet the count is 2: today's and the
        // 40-day-old expense. So the two bounds are used in either order.
        Assert.Equal("2", await Count($"?baslangic={DateTime.Today:yyyy-MM-dd}&bitis={gecen:yyyy-MM-dd}"));
    }

    /// <summary>A loopback Socket.IO feed that opens the session, waits for the client's "40" and sends one price_changed frame stamped now.</summary>
    static async Task<WebApplication> StartFeedAsync(string alis, string satis)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system choose a free port, and the caller reads the chosen port from
        // Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/socket.io/", async context =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The tarih field is the current Istanbul local time in dd-MM-yyyy HH:mm:ss, written
            // with the invariant culture.
            var tarih = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul")).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            Task Send(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, context.RequestAborted);
            try
            {
                // The first receive below waits for the client's connect reply before the price
                // event is sent.
                await Send("0{\"sid\":\"test\"}");
                await socket.ReceiveAsync(new byte[16], context.RequestAborted);
                // The frame carries the price_changed event with USDTRY alis and satis as strings,
                // exactly as passed to StartFeedAsync.
                await Send($"42[\"price_changed\",{{\"data\":{{\"USDTRY\":{{\"alis\":\"{alis}\",\"satis\":\"{satis}\",\"tarih\":\"{tarih}\"}}}}}}]");
                // The second receive keeps the socket open until the app closes it or the request
                // is aborted.
                await socket.ReceiveAsync(new byte[16], context.RequestAborted);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        });
        await app.StartAsync();
        return app;
    }
}
