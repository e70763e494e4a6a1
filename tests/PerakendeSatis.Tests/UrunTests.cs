/*
 * Tests the product (Urun) pages and the stock entry endpoint against the server that
 * ServerFactory hosts in process. Each test builds its own factory, seeds rows through WithDb,
 * drives the pages with an HttpClient and reads the saved state back through Query. Form posts go
 * through PostFormAsync with a page URL and a post URL; the one test that must lack an antiforgery
 * token uses plain PostAsync instead. Products are created, edited, listed, deleted and restocked,
 * and refused input must leave the database untouched.
 */
using System.Net;
using System.Text.RegularExpressions;
using PerakendeSatis.Models;

namespace PerakendeSatis.Tests;

public class UrunTests
{
    /// <summary>
    /// Builds one form field, so the field lists in the tests stay short.
    /// </summary>
    private static KeyValuePair<string, string> F(string name, string value) => new(name, value);

    [Fact]
    public async Task ListAndSearchProducts()
    {
        using var factory = new ServerFactory();
        // Two products with different barcodes, so the search by "222" below must match only the
        // second.
        factory.WithDb(db => db.Urunler.AddRange(new Urun { Ad = "KILIF", Barkod = "111", SatisFiyat = 50, Stok = 3 }, new Urun { Ad = "SARJ KABLOSU", Barkod = "222", SatisFiyat = 90, Stok = 20 }));
        var client = factory.CreateClient();

        var page = await client.GetStringAsync("/Urun");
        Assert.Contains("KILIF", page);
        Assert.Contains("SARJ KABLOSU", page);

        // The q term matches a barcode here, and the other product must drop out of the result.
        var found = await client.GetStringAsync("/Urun?q=222");
        Assert.Contains("SARJ KABLOSU", found);
        Assert.DoesNotContain("KILIF", found);

        // With the card view chosen, the list opened directly (no referer) still ends on the page.
        Assert.Contains("KILIF", await client.GetStringAsync("/Urun?kartlar=1"));
        // A plain list request made after the card view was chosen must still list the product.
        Assert.Contains("KILIF", await client.GetStringAsync("/Urun"));
    }

    [Fact]
    public async Task CreateWithBarcode_AndBlankBarcodeGetsGeneratedOne()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // The first product has a barcode; the second, posted right after, leaves it blank so the
        // server has to supply one.
        var res = await client.PostFormAsync("/Urun/Create", "/Urun/Create", [F("Barkod", "8690001"), F("Ad", "Hoparlor"), F("AlisFiyat", "40"), F("SatisFiyat", "75"), F("Stok", "4")]);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        await client.PostFormAsync("/Urun/Create", "/Urun/Create", [F("Barkod", ""), F("Ad", "Powerbank"), F("AlisFiyat", "100"), F("SatisFiyat", "180"), F("Stok", "2")]);

        var urunler = factory.Query(db => db.Urunler.OrderBy(x => x.Id).ToList());
        // The price is cast to int before comparing, so a stored scale such as 75.00 does not
        // matter. The name "Hoparlor" is expected back upper-cased as "HOPARLOR".
        Assert.Equal(["8690001", "HOPARLOR", "75"], [urunler[0].Barkod!, urunler[0].Ad, ((int)urunler[0].SatisFiyat).ToString()]);
        // A generated barcode is "869" followed by nine digits, 12 characters in all.
        Assert.Matches(new Regex("^869[0-9]{9}$"), urunler[1].Barkod!);
        Assert.True(urunler[1].Aktif);
    }

    [Fact]
    public async Task CreateUsdPricedProduct_ShowsUsdPriceInList()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // The lira prices are zero and the real prices are given in the USD fields, with
        // FiyatParaBirimi set to USD.
        await client.PostFormAsync("/Urun/Create", "/Urun/Create", [F("Ad", "Akilli Saat"), F("FiyatParaBirimi", "USD"), F("UsdAlisFiyat", "20"), F("UsdSatisFiyat", "35"), F("AlisFiyat", "0"), F("SatisFiyat", "0"), F("Stok", "5")]);

        var urun = factory.Query(db => db.Urunler.Single());
        Assert.Equal(("USD", 20m, 35m), (urun.FiyatParaBirimi, urun.UsdAlisFiyat, urun.UsdSatisFiyat));
        // The list has to mark the product's price with the currency inside a span.
        Assert.Contains("USD</span>", await client.GetStringAsync("/Urun"));
    }

    [Fact]
    public async Task EditProduct_SavesFieldsAndDetailsShowsThem()
    {
        using var factory = new ServerFactory();
        var urun = new Urun { Ad = "KILIF", Barkod = "111", AlisFiyat = 10, SatisFiyat = 50, Stok = 3 };
        // The URLs below use urun.Id, which the seeded entity only gets once it is saved.
        factory.WithDb(db => db.Urunler.Add(urun));
        var client = factory.CreateClient();

        Assert.Contains("value=\"KILIF\"", await client.GetStringAsync($"/Urun/Edit/{urun.Id}"));
        // All fields are posted again, with the same barcode and an empty currency, so only the
        // name, prices and stock change.
        await client.PostFormAsync($"/Urun/Edit/{urun.Id}", "/Urun/Edit", [F("Id", urun.Id.ToString()), F("Barkod", "111"), F("Ad", "Mat kapak"), F("AlisFiyat", "12"), F("SatisFiyat", "60"), F("Stok", "7"), F("FiyatParaBirimi", "")]);

        var saved = factory.Query(db => db.Urunler.Single());
        // Stock goes from 3 to 7, the prices from 10/50 to 12/60, and the name is stored
        // upper-cased.
        Assert.Equal(("MAT KAPAK", 12m, 60m, 7), (saved.Ad, saved.AlisFiyat, saved.SatisFiyat, saved.Stok));
        Assert.Contains("MAT KAPAK", await client.GetStringAsync($"/Urun/Details/{urun.Id}"));
    }

    [Fact]
    public async Task Delete_RemovesUnusedProduct_DeactivatesSoldOne()
    {
        using var factory = new ServerFactory();
        var kullanilmayan = new Urun { Ad = "ESKI", Stok = 1 };
        var satilan = new Urun { Ad = "SATILAN", Stok = 5 };
        factory.WithDb(db =>
        {
            db.Urunler.Add(kullanilmayan);
            // The sold product is added only through the sale line's Urun navigation, so it is
            // saved along with the sale and has a sale line pointing at it.
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Nakit", Toplam = 10, Kalemler = { new SatisKalem { Urun = satilan, Adet = 1, Fiyat = 10, Toplam = 10 } } });
        });
        var client = factory.CreateClient();

        // Both deletes are posted from the /Urun page, one for each product.
        await client.PostFormAsync("/Urun", $"/Urun/Delete/{kullanilmayan.Id}", []);
        await client.PostFormAsync("/Urun", $"/Urun/Delete/{satilan.Id}", []);

        var kalan = factory.Query(db => db.Urunler.ToList());
        // The product with no sale line is removed outright. The sold one stays so its sale line
        // keeps its product, but it is made inactive.
        Assert.Equal(satilan.Id, Assert.Single(kalan).Id);
        Assert.False(kalan[0].Aktif);
        // An inactive product must be hidden both in the product list and on the sales page.
        Assert.DoesNotContain("SATILAN", await client.GetStringAsync("/Urun"));
        Assert.DoesNotContain("SATILAN", await client.GetStringAsync("/Satis"));
    }

    [Fact]
    public async Task Delete_WithoutAntiforgeryToken_IsRefused()
    {
        using var factory = new ServerFactory();
        var urun = new Urun { Ad = "ESKI" };
        factory.WithDb(db => db.Urunler.Add(urun));

        // A bare PostAsync sends an empty form with no token taken from a page.
        var res = await factory.CreateClient().PostAsync($"/Urun/Delete/{urun.Id}", new FormUrlEncodedContent([]));

        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        // The refused delete must leave the product in place.
        Assert.Equal(1, factory.Query(db => db.Urunler.Count()));
    }

    [Fact]
    public async Task StockEntry_RaisesStockAndShowsInHistory()
    {
        using var factory = new ServerFactory();
        var urun = new Urun { Ad = "KILIF", AlisFiyat = 10, Stok = 3 };
        factory.WithDb(db => db.Urunler.Add(urun));
        var client = factory.CreateClient();

        // Stock entry is posted directly, with no page visit, and the endpoint answers with the
        // text "true".
        var res = await client.PostAsync("/Stok/Giris", new FormUrlEncodedContent([F("UrunId", urun.Id.ToString()), F("Firma", "Toptanci A"), F("FaturaNo", "F-17"), F("AlisFiyat", "12"), F("Adet", "10")]));
        Assert.Equal("true", await res.Content.ReadAsStringAsync());

        var saved = factory.Query(db => db.Urunler.Single());
        // Stock 3 plus 10 gives 13, and the entry's purchase price of 12 replaces the product's
        // old 10.
        Assert.Equal((13, 12m), (saved.Stok, saved.AlisFiyat));
        var detay = await client.GetStringAsync($"/Stok/Detay/{urun.Id}");
        // The history is a JSON array with exactly one entry. The price may be written as 12 or
        // 12.0, and the date as day.month.year hour:minute.
        Assert.Matches("^\\[\\{\"firma\":\"Toptanci A\",\"alisFiyat\":12(\\.0)?,\"adet\":10,\"faturaNo\":\"F-17\",\"tarih\":\"\\d\\d\\.\\d\\d\\.\\d{4} \\d\\d:\\d\\d\"\\}\\]$", detay);
    }

    [Theory]
    [InlineData("0")]
    [InlineData("-2")]
    public async Task StockEntry_ZeroOrNegativeQuantity_IsRefused(string adet)
    {
        using var factory = new ServerFactory();
        var urun = new Urun { Ad = "KILIF", Stok = 3 };
        factory.WithDb(db => db.Urunler.Add(urun));

        var res = await factory.CreateClient().PostAsync("/Stok/Giris", new FormUrlEncodedContent([F("UrunId", urun.Id.ToString()), F("Firma", "A"), F("AlisFiyat", "5"), F("Adet", adet)]));

        // A quantity of 0 or -2 is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        // Stock stays at 3 and no StokGirisleri row is written.
        Assert.Equal(3, factory.Query(db => db.Urunler.Single().Stok));
        Assert.Equal(0, factory.Query(db => db.StokGirisleri.Count()));
    }
}
