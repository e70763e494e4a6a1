/*
 * Exercises the device-product pages end to end through a test server. Each test builds a
 * ServerFactory, seeds products and stock units with WithDb, and drives the pages with an
 * HttpClient. It then reads the database back with Query to check what the controllers stored. The
 * helpers build form fields, fetch pages as decoded text, make a product with one stock unit per
 * IMEI given, and post a sale. The tests cover list filters, creating a product with its first
 * unit, editing, adding units, selling, and cancelling a sale so the unit can be sold again.
 */
using System.Net;
using System.Text.RegularExpressions;
using PerakendeSatis.Models;

namespace PerakendeSatis.Tests;

public class CihazUrunTests
{
    static KeyValuePair<string, string> F(string name, string value) => new(name, value);

    /// <summary>
    /// Pages are HTML-decoded so assertions can match plain text, including characters the views
    /// encode.
    /// </summary>
    static async Task<string> Page(HttpClient client, string url) => WebUtility.HtmlDecode(await client.GetStringAsync(url));

    /// <summary>
    /// Builds one stock unit per IMEI passed, so calling with no IMEIs gives a product with no
    /// stock, which the stock-view filters rely on. Every unit costs 400 and the product's price is
    /// 500.
    /// </summary>
    static CihazUrun Device(string ad, bool aktif, params string[] imeis) => new()
    {
        UrunAdi = ad, Marka = "Marka", Model = ad, SatisFiyati = 500, AktifMi = aktif, OlusturmaTarihi = DateTime.Now,
        Stoklar = imeis.Select(x => new CihazStok { IMEI1 = x, AlisFiyati = 400, Tedarikci = "Toptanci", CihazSatisTipi = CihazSatisTipi.Sifir, GirisTarihi = DateTime.Now }).ToList()
    };

    /// <summary>
    /// Sells one unit at 550 against its 400 cost, so every sale made here carries the 150 profit
    /// asserted later. An empty CariId field makes it a walk-in sale. Six random hex characters
    /// follow the stock id in the invoice number, so repeated sales in one test send different
    /// numbers.
    /// </summary>
    static Task<HttpResponseMessage> Sell(HttpClient client, int urunId, int stokId, string odeme, int? cariId = null, string ad = "Ali Veli") =>
        client.PostFormAsync($"/CihazUrun/SatisYap/{urunId}", $"/CihazUrun/SatisYap/{urunId}",
            [F("Form.CihazStokId", stokId.ToString()), F("Form.SatisFiyati", "550"), F("Form.OdemeTipi", odeme), F("Form.CariId", cariId?.ToString() ?? ""),
             F("Form.SatinAlanAdSoyad", ad), F("Form.TelefonNumarasi", "5551112233"), F("Form.FaturaNumarasi", "F-" + stokId + Guid.NewGuid().ToString("N")[..6])]);

    [Fact]
    public async Task Index_FiltersByImeiStatusAndStock()
    {
        using var factory = new ServerFactory();
        // Telefon A is active and has one unit with an IMEI. Telefon B is inactive and has no
        // units. The filters below separate the two on exactly these differences.
        factory.WithDb(db => db.CihazUrunleri.AddRange(Device("Telefon A", true, "111111111111111"), Device("Telefon B", false)));
        var client = factory.CreateClient();

        var all = await Page(client, "/CihazUrun");
        Assert.Contains("Telefon A", all);
        Assert.Contains("Telefon B", all);
        // Only the first five digits are searched, yet A is found, so the IMEI search matches part
        // of the number.
        var byImei = await Page(client, "/CihazUrun?imeiArama=11111");
        Assert.Contains("Telefon A", byImei);
        Assert.DoesNotContain("Telefon B", byImei);
        // A is active, so a query for passive devices leaves it out.
        Assert.DoesNotContain("Telefon A", await Page(client, "/CihazUrun?durum=Pasif&kategori=CepTelefonu&cihazDurumu=Sifir"));
        // A has a unit in stock and B has none, so each stock view drops the other product.
        Assert.DoesNotContain("Telefon A", await Page(client, "/CihazUrun?stokGorunumu=StoktaOlmayanlar"));
        Assert.DoesNotContain("Telefon B", await Page(client, "/CihazUrun?stokGorunumu=StoktaOlanlar"));
    }

    [Fact]
    public async Task Create_AddsProductWithFirstStockUnit_ImeiNot15DigitsRefused()
    {
        using var factory = new ServerFactory();
        factory.InTurkish();
        var client = factory.CreateClient();
        KeyValuePair<string, string>[] Form(string imei, string alis) =>
            [F("UrunAdi", "Galaxy A15"), F("Marka", "Samsung"), F("Model", "A15"), F("Kategori", "0"), F("CihazDurumu", "0"), F("SatisFiyati", "7500"), F("AktifMi", "true"),
             F("KimdenAlindiAdSoyad", "Ayse Kaya"), F("Stok.IMEI1", imei), F("Stok.IMEI2", "356789012345671"), F("Stok.SeriNo", "SN1"), F("Stok.AlisFiyati", alis), F("Stok.Tedarikci", "Toptanci"), F("Stok.CihazSatisTipi", "Sifir")];

        // This IMEI has only 14 digits, so the form is refused and no product is saved. The
        // purchase price is written with a comma as the decimal separator.
        var refused = WebUtility.HtmlDecode(await (await client.PostFormAsync("/CihazUrun/Create", "/CihazUrun/Create", Form("35678901234567", "6000,50"))).Content.ReadAsStringAsync());
        Assert.Contains("IMEI1 sadece 15 haneli sayi olmalidir.", refused);
        Assert.Equal(0, factory.Query(db => db.CihazUrunleri.Count()));

        // The refused form re-shows the price as the user sends it again.
        var alis = Regex.Match(refused, "name=\"Stok.AlisFiyati\" value=\"([^\"]*)\"").Groups[1].Value;
        // The same form is sent again, now with a 15-digit IMEI.
        var res = await client.PostFormAsync("/CihazUrun/Create", "/CihazUrun/Create", Form("356789012345670", alis));
        Assert.Contains("356789012345670", await res.Content.ReadAsStringAsync());
        // Single on both the product and its units checks that the create made exactly one product
        // with exactly one stock unit.
        var urun = factory.Query(db => db.CihazUrunleri.Select(x => new { x.UrunAdi, x.AktifMi, x.KimdenAlindiAdSoyad, Stok = x.Stoklar.Single() }).Single());
        Assert.Equal(("Galaxy A15", true, "Ayse Kaya"), (urun.UrunAdi, urun.AktifMi, urun.KimdenAlindiAdSoyad));
        // The comma price is expected to be stored as 6000.50, and the new unit starts in stock.
        Assert.Equal(("356789012345671", "SN1", 6000.50m, "Toptanci", CihazStokDurumu.Stokta), (urun.Stok.IMEI2, urun.Stok.SeriNo, urun.Stok.AlisFiyati, urun.Stok.Tedarikci, urun.Stok.StokDurumu));
    }

    [Fact]
    public async Task Edit_SavesProductCard()
    {
        using var factory = new ServerFactory();
        var urun = Device("Telefon A", true);
        factory.WithDb(db => db.CihazUrunleri.Add(urun));
        var client = factory.CreateClient();

        // The edit page is read without decoding, so the raw value attribute of the name field is
        // checked.
        Assert.Contains("value=\"Telefon A\"", await client.GetStringAsync($"/CihazUrun/Edit/{urun.Id}"));
        var list = await client.PostFormAsync($"/CihazUrun/Edit/{urun.Id}", $"/CihazUrun/Edit/{urun.Id}",
            [F("UrunAdi", "Telefon Z"), F("Marka", "M"), F("Model", "Z"), F("Kategori", "0"), F("CihazDurumu", "0"), F("SatisFiyati", "650"), F("AktifMi", "false")]);
        // The success message must appear exactly once on the page returned after the post.
        Assert.Single(Regex.Matches(await list.Content.ReadAsStringAsync(), "Cihaz urunu guncellendi."));

        var saved = factory.Query(db => db.CihazUrunleri.Single());
        Assert.Equal(("Telefon Z", 650m, false), (saved.UrunAdi, saved.SatisFiyati, saved.AktifMi));
    }

    [Fact]
    public async Task StokEkle_AddsUnit_DuplicateImeiRefused()
    {
        using var factory = new ServerFactory();
        var urun = Device("Telefon A", true, "111111111111111");
        factory.WithDb(db => db.CihazUrunleri.Add(urun));
        var client = factory.CreateClient();
        KeyValuePair<string, string>[] Form(string imei) =>
            [F("YeniStok.CihazUrunId", urun.Id.ToString()), F("YeniStok.IMEI1", imei), F("YeniStok.AlisFiyati", "420"), F("YeniStok.Tedarikci", "Firma B"), F("YeniStok.CihazSatisTipi", "Sifir")];

        // The first post adds a unit with a new IMEI. The second reuses the seeded unit's IMEI and
        // must be refused.
        await client.PostFormAsync($"/CihazUrun/Detay/{urun.Id}", "/CihazUrun/StokEkle", Form("222222222222222"));
        var dup = await client.PostFormAsync($"/CihazUrun/Detay/{urun.Id}", "/CihazUrun/StokEkle", Form("111111111111111"));

        Assert.Contains("Bu IMEI1 zaten baska bir stok kaydinda kullaniliyor.", await dup.Content.ReadAsStringAsync());
        // Two units remain: the seeded one and the one from the first post. The duplicate added
        // nothing.
        Assert.Equal(2, factory.Query(db => db.CihazStoklari.Count()));
        // The detail page lists the supplier of the unit added through the form.
        Assert.Contains("Firma B", await Page(client, $"/CihazUrun/Detay/{urun.Id}"));
    }

    [Fact]
    public async Task Sell_WalkInAndOnCari_LeavesStock_ShowsInDetayListeAndKasa()
    {
        using var factory = new ServerFactory();
        var urun = Device("Telefon A", true, "111111111111111", "222222222222222");
        var cari = new Cari { AdSoyad = "Cari Musteri", AktifMi = true };
        factory.WithDb(db => { db.CihazUrunleri.Add(urun); db.Cariler.Add(cari); });
        var client = factory.CreateClient();
        // The stock ids are taken from the seeded entities, in the order the IMEIs were passed to
        // Device.
        var (s1, s2) = (urun.Stoklar[0].Id, urun.Stoklar[1].Id);

        Assert.Contains("111111111111111", await Page(client, $"/CihazUrun/SatisYap/{urun.Id}"));
        await Sell(client, urun.Id, s1, "Nakit");
        // The second unit is sold on the cari's account, so its sale carries the CariId.
        await Sell(client, urun.Id, s2, "Cari", cari.Id, "Cari Musteri");

        var satislar = factory.Query(db => db.CihazSatislari.OrderBy(x => x.Id).ToList());
        // Both sales show a profit of 150, which is the 550 sale price minus the 400 cost.
        Assert.Equal([("Nakit", (int?)null, 150m), ("Cari", cari.Id, 150m)], satislar.Select(x => (x.OdemeTipi, x.CariId, x.Kar)));
        Assert.All(factory.Query(db => db.CihazStoklari.ToList()), x => Assert.Equal(CihazStokDurumu.Satildi, x.StokDurumu));
        // Only the sale on account writes a cari movement: a debt for the full 550.
        var hareket = factory.Query(db => db.CariHareketler.Single());
        Assert.Equal((CariIslemTuru.CihazSatisBorc, 550m), (hareket.IslemTuru, hareket.Tutar));

        Assert.Contains("Cari Musteri", await Page(client, $"/CihazUrun/Detay/{urun.Id}"));
        // The sales list, filtered to device sales, shows both IMEIs and links back to the
        // product's detail page.
        var liste = await Page(client, "/Satis/Liste?satisKaynagi=Cihaz");
        Assert.Contains("IMEI1: 111111111111111", liste);
        Assert.Contains("IMEI1: 222222222222222", liste);
        Assert.Contains($"/CihazUrun/Detay/{urun.Id}", liste);
        // The cash report lists the device by name.
        Assert.Contains("Telefon A", await Page(client, "/Rapor/Kasa"));
    }

    [Fact]
    public async Task Cancel_ReturnsUnitToStock_CanBeSoldAgain_SoldUnitRefused()
    {
        using var factory = new ServerFactory();
        var urun = Device("Telefon A", true, "111111111111111");
        var cari = new Cari { AdSoyad = "Cari Musteri", AktifMi = true };
        factory.WithDb(db => { db.CihazUrunleri.Add(urun); db.Cariler.Add(cari); });
        var client = factory.CreateClient();
        var stokId = urun.Stoklar[0].Id;

        // The first sale marks the unit sold, so a second sale of the same unit is refused with an
        // error on the page.
        await Sell(client, urun.Id, stokId, "Cari", cari.Id);
        var again = await Sell(client, urun.Id, stokId, "Nakit");
        Assert.Contains("Secilen cihaz stogu satisa uygun degil.", await again.Content.ReadAsStringAsync());

        var satisId = factory.Query(db => db.CihazSatislari.Single().Id);
        // Cancels the sale and posts a reason with it.
        await client.PostFormAsync($"/CihazUrun/Detay/{urun.Id}", $"/CihazUrun/SatisIptal/{satisId}", [F("iptalAciklama", "Musteri vazgecti")]);

        var iptal = factory.Query(db => db.CihazSatislari.Single());
        Assert.Equal((true, "Musteri vazgecti"), (iptal.IptalMi, iptal.IptalAciklama));
        // Cancelling puts the unit back in stock. The cari movement is kept and flagged as
        // cancelled, since Single still finds it.
        Assert.Equal(CihazStokDurumu.Stokta, factory.Query(db => db.CihazStoklari.Single().StokDurumu));
        Assert.True(factory.Query(db => db.CariHareketler.Single().IptalMi));
        // A cancelled sale no longer appears in the sales list.
        Assert.DoesNotContain("IMEI1: 111111111111111", await Page(client, "/Satis/Liste"));

        // The returned unit sells again. The cancelled row stays, so two sale rows exist, in the
        // order they were made.
        await Sell(client, urun.Id, stokId, "Kart");
        var rows = factory.Query(db => db.CihazSatislari.OrderBy(x => x.Id).Select(x => new { x.IptalMi, x.OdemeTipi }).ToList());
        Assert.Equal([(true, "Cari"), (false, "Kart")], rows.Select(x => (x.IptalMi, x.OdemeTipi)));
        Assert.Equal(CihazStokDurumu.Satildi, factory.Query(db => db.CihazStoklari.Single().StokDurumu));
    }
}
