/*
 * Tests the current-account pages: creating and editing accounts, balance movements and their
 * cancellation, stock slips, the PDF statement and the analysis page. Accounts and movements are
 * seeded straight into the database with AddCari and H, then driven through form posts or a JSON
 * post. Results are checked both on rendered pages and by querying the database. Amounts are
 * matched with Tl, which formats with the test's current culture, so the pages must render amounts
 * in that same format.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PerakendeSatis.Models;
using UglyToad.PdfPig;

namespace PerakendeSatis.Tests;

public class CariHesaplarTests
{
    /// <summary>
    /// Turns name and value tuples into form pairs. Called with no arguments it gives an empty
    /// form.
    /// </summary>
    private static KeyValuePair<string, string>[] F(params (string Key, string Value)[] fields)
        => fields.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)).ToArray();

    private static int AddCari(ServerFactory factory, string ad, bool aktif = true, params CariHareket[] hareketler)
    {
        // The Id is read after WithDb returns, so it is only filled once the account has been
        // saved there.
        var cari = new Cari { AdSoyad = ad, AktifMi = aktif, OlusturmaTarihi = DateTime.Now };
        cari.Hareketler.AddRange(hareketler);
        factory.WithDb(db => db.Cariler.Add(cari));
        return cari.Id;
    }

    /// <summary>
    /// Defaults to the current time and to a movement that is not cancelled.
    /// </summary>
    private static CariHareket H(CariIslemTuru tur, decimal tutar, DateTime? tarih = null, bool iptal = false)
        => new() { IslemTuru = tur, Tutar = tutar, Tarih = tarih ?? DateTime.Now, IptalMi = iptal };

    private static string Tl(decimal value) => $"{value:N2} ₺";

    [Fact]
    public async Task Accounts_BlankNameRefused_CreateEditSearchDeactivate()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // A name of only spaces fails validation. The next two posts each add one account, so
        // exactly two exist.
        var blank = await client.PostFormAsync("/CariHesaplar/Create", "/CariHesaplar/Create", F(("AdSoyad", "  ")));
        Assert.Contains("validation-summary-errors", await blank.Content.ReadAsStringAsync());
        // The spaces around the name are trimmed on save, as the exact-match query below shows.
        await client.PostFormAsync("/CariHesaplar/Create", "/CariHesaplar/Create", F(("AdSoyad", " Ali Veli "), ("Telefon", "0555")));
        await client.PostFormAsync("/CariHesaplar/Create", "/CariHesaplar/Create", F(("AdSoyad", "Mehmet Kaya")));
        Assert.Equal(2, factory.Query(db => db.Cariler.Count()));

        var ali = factory.Query(db => db.Cariler.Single(x => x.AdSoyad == "Ali Veli").Id);
        await client.PostFormAsync($"/CariHesaplar/Edit/{ali}", $"/CariHesaplar/Edit/{ali}", F(("AdSoyad", "Ali Veli Yilmaz"), ("Adres", "Izmir")));
        // Searching for the edited surname finds that account and leaves the other one out.
        var search = await client.GetStringAsync("/CariHesaplar?arama=Yilmaz");
        Assert.Contains("Ali Veli Yilmaz", search);
        Assert.DoesNotContain("Mehmet Kaya", search);

        // The first account is made passive, and the database confirms its AktifMi flag is now
        // false.
        var pasif = await client.PostFormAsync("/CariHesaplar", $"/CariHesaplar/PasifYap/{ali}", F());
        Assert.Contains("Cari pasif duruma alindi.", await pasif.Content.ReadAsStringAsync());
        Assert.False(factory.Query(db => db.Cariler.Single(x => x.Id == ali).AktifMi));
    }

    [Fact]
    public async Task DebtPaymentCancel_BalanceFollowsOnListAndDetails_FiltersByDateAndType()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // A device-sale movement counts in neither total; only debt types raise and OdemeAlma lowers the balance.
        var id = AddCari(factory, "Ali Veli", true, H(CariIslemTuru.BakiyeEkleme, 50, new DateTime(2020, 5, 1)), H(CariIslemTuru.CihazSatisi, 1000));
        var details = $"/CariHesaplar/Details/{id}";

        await client.PostFormAsync($"/CariHesaplar/BakiyeEkle/{id}", $"/CariHesaplar/BakiyeEkle/{id}", F(("CariId", $"{id}"), ("Tutar", "500"), ("Aciklama", "Borc")));
        await client.PostFormAsync($"/CariHesaplar/OdemeAl/{id}", $"/CariHesaplar/OdemeAl/{id}", F(("CariId", $"{id}"), ("Tutar", "200")));
        // Balance trace: 50 seeded, plus 500 added, minus 200 paid, gives 350. The 1000
        // CihazSatisi movement adds nothing.
        Assert.Contains(Tl(350), await client.GetStringAsync("/CariHesaplar"));
        Assert.Contains(Tl(350), await client.GetStringAsync(details));

        var odeme = factory.Query(db => db.CariHareketler.Single(x => x.IslemTuru == CariIslemTuru.OdemeAlma).Id);
        await client.PostFormAsync($"/CariHesaplar/HareketIptal/{odeme}", $"/CariHesaplar/HareketIptal/{odeme}", F(("HareketId", $"{odeme}"), ("IptalAciklama", "Yanlis")));
        // Cancelling the payment takes its 200 out of the total: 50 + 500 = 550.
        Assert.Contains(Tl(550), await client.GetStringAsync("/CariHesaplar"));
        Assert.Contains(Tl(550), await client.GetStringAsync(details));

        // Filtering from today leaves out the older 50 movement. The 500 debt, the cancelled 200
        // payment and the 1000 device sale make 3 movements, and the filtered debt is only the
        // 500.
        var bugun = await client.GetStringAsync($"{details}?baslangicTarihi={DateTime.Today:yyyy-MM-dd}");
        Assert.Contains("3 hareket", bugun);
        Assert.Contains($"Filtreli Borç: <strong class=\"text-danger\">{Tl(500)}", bugun);
        // Type BakiyeEkleme with an end date in the seeded movement's year keeps only that old 50
        // movement.
        Assert.Contains("1 hareket", await client.GetStringAsync($"{details}?islemTuru=BakiyeEkleme&bitisTarihi=2020-12-31"));
        // A start date after the end date gives the range message instead of a list.
        Assert.Contains("Baslangic tarihi, bitis tarihinden buyuk olamaz.", await client.GetStringAsync($"{details}?baslangicTarihi=2021-02-01&bitisTarihi=2021-01-01"));
    }

    [Fact]
    public async Task BalanceRules_MissingAmountAndPassiveAccountAreRefused()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var id = AddCari(factory, "Ali Veli");

        // An empty Tutar is refused with its own message.
        var bos = await client.PostFormAsync($"/CariHesaplar/BakiyeEkle/{id}", $"/CariHesaplar/BakiyeEkle/{id}", F(("CariId", $"{id}"), ("Tutar", "")));
        Assert.Contains("Tutar girilmelidir.", await bos.Content.ReadAsStringAsync());
        factory.WithDb(db => db.Cariler.Single(x => x.Id == id).AktifMi = false);
        // Once the account is passive, a payment is refused. Neither post in this test writes a
        // movement.
        var pasif = await client.PostFormAsync("/CariHesaplar/Create", $"/CariHesaplar/OdemeAl/{id}", F(("CariId", $"{id}"), ("Tutar", "100")));
        Assert.Contains("Pasif cari icin yeni islem eklenemez.", await pasif.Content.ReadAsStringAsync());
        Assert.Equal(0, factory.Query(db => db.CariHareketler.Count()));
    }

    private static (int Kablo, int Kilif) AddUrunler(ServerFactory factory)
    {
        // Kablo has 10 in stock and a dealer price of 18.5. Kilif has 4 in stock and no dealer
        // price, so its lines must carry BirimFiyat.
        var kablo = new Urun { Ad = "Sarj Kablosu", Stok = 10, BayiFiyati = 18.5m };
        var kilif = new Urun { Ad = "Kilif", Stok = 4 };
        factory.WithDb(db => db.Urunler.AddRange(kablo, kilif));
        return (kablo.Id, kilif.Id);
    }

    private static async Task<JsonElement> StokFis(HttpClient client, int cariId, params object[] kalemler)
    {
        // Kalemler holds anonymous line objects. The reply is JSON with success or message
        // properties.
        var response = await client.PostAsJsonAsync("/CariHesaplar/CariStokFisOlustur", new { CariId = cariId, Kalemler = kalemler });
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task StockSlip_TwoLines_DropsStockAndShowsSlipAndDebt_OverStockRefused()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var id = AddCari(factory, "Ali Veli");
        var (kablo, kilif) = AddUrunler(factory);
        // The details page embeds the product list as JSON, which is why the serialized name
        // appears in it.
        Assert.Contains("\"Ad\":\"Sarj Kablosu\"", await client.GetStringAsync($"/CariHesaplar/Details/{id}"));

        // Five Kilif against a stock of 4 is refused.
        var fazla = await StokFis(client, id, new { UrunId = kilif, Adet = 5, BirimFiyat = 12m });
        Assert.Equal("Kilif icin yeterli stok yok.", fazla.GetProperty("message").GetString());

        // The Kablo line has no BirimFiyat and takes the dealer price: 3 × 18.5 = 55.5, plus 2 ×
        // 12.5 = 25, makes 80.50, shown on the page. Stock falls from 10 to 7 and from 4 to 2.
        var ok = await StokFis(client, id, new { UrunId = kablo, Adet = 3 }, new { UrunId = kilif, Adet = 2, BirimFiyat = 12.5m });
        Assert.True(ok.GetProperty("success").GetBoolean());
        Assert.Equal([7, 2], factory.Query(db => db.Urunler.OrderBy(x => x.Id).Select(x => x.Stok).ToArray()));
        var page = await client.GetStringAsync($"/CariHesaplar/Details/{id}");
        // The first slip of a fresh database is numbered CSF-000001.
        Assert.Contains("CSF-000001", page);
        Assert.Contains(Tl(80.50m), page);
    }

    [Fact]
    public async Task StockSlip_LinesOfOneProductAreSummedBeforeStockCheck_MissingDealerPriceRefused_NothingWritten()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var id = AddCari(factory, "Ali Veli");
        var (_, kilif) = AddUrunler(factory);

        // Two Kilif lines of 3 each make 6 against a stock of 4. They are refused even though
        // either line alone would fit.
        var toplam = await StokFis(client, id, new { UrunId = kilif, Adet = 3, BirimFiyat = 10m }, new { UrunId = kilif, Adet = 3 });
        Assert.Equal("Kilif icin yeterli stok yok.", toplam.GetProperty("message").GetString());
        // A Kilif line with no BirimFiyat finds no dealer price to fall back on.
        var fiyatsiz = await StokFis(client, id, new { UrunId = kilif, Adet = 1 });
        Assert.Equal("Kilif icin bayi fiyati girilmeli.", fiyatsiz.GetProperty("message").GetString());
        Assert.Equal("Gecersiz adet. Tum kalemlerde adet 0'dan buyuk olmalidir.", (await StokFis(client, id, new { UrunId = kilif, Adet = 0 })).GetProperty("message").GetString());

        // None of the refused slips wrote a slip or a movement, and Kilif's stock is still 4.
        Assert.Equal(0, factory.Query(db => db.CariStokFisleri.Count() + db.CariHareketler.Count()));
        Assert.Equal(4, factory.Query(db => db.Urunler.Single(x => x.Id == kilif).Stok));
    }

    [Fact]
    public async Task StatementPdf_HoldsNameAndTotals_AnalysisForRangeAndReversedRange()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // Seeds a 500 debt, a 200 payment and a cancelled 75 payment. The expected balance of 300
        // shows the cancelled payment is left out.
        var id = AddCari(factory, "Şükrü Öztürk", true, H(CariIslemTuru.BakiyeEkleme, 500), H(CariIslemTuru.OdemeAlma, 200), H(CariIslemTuru.OdemeAlma, 75, iptal: true));

        var response = await client.GetAsync($"/CariHesaplar/CariOzetPdf/{id}");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        using var pdf = PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        // Words are compared whole, so each name part and each C2 amount in the current culture
        // must come out of the PDF as a single word.
        var words = pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text).ToList();
        Assert.Contains("Şükrü", words);
        Assert.Contains("Öztürk", words);
        Assert.Contains(500m.ToString("C2"), words);
        Assert.Contains(200m.ToString("C2"), words);
        Assert.Contains(300m.ToString("C2"), words);

        var analiz = await client.GetStringAsync($"/CariHesaplar/CariAnaliz?baslangicTarihi={DateTime.Today:yyyy-MM-dd}&bitisTarihi={DateTime.Today:yyyy-MM-dd}");
        // Carriage returns are stripped so the markup matches whatever line endings the view has.
        // The period figures are 500 debt and 200 collected, without the cancelled 75.
        Assert.Contains($"Dönem Borç</span>\n            <div class=\"value text-danger\">{Tl(500)}", analiz.Replace("\r", ""));
        Assert.Contains($"Dönem Tahsilat</span>\n            <div class=\"value text-success\">{Tl(200)}", analiz.Replace("\r", ""));
        // A reversed range on the analysis page gives the same range message as on the details
        // page.
        var ters = await client.GetStringAsync("/CariHesaplar/CariAnaliz?baslangicTarihi=2025-02-01&bitisTarihi=2025-01-01");
        Assert.Contains("Baslangic tarihi, bitis tarihinden buyuk olamaz.", ters);
    }
}
