/*
 * Drives the home dashboard, the schema upgrade at startup, and the Privacy and Error pages
 * through an in-process server. Rows are seeded with WithDb between requests. Each test builds its
 * own ServerFactory, so no data carries over from one test to another.
 */
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;

namespace PerakendeSatis.Tests;

public class HomeTests
{
    [Fact]
    public async Task Dashboard_ShowsZerosOnFreshDatabase_ThenFiguresFromRows()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // The first request runs against a database with no sales, so every dashboard money figure
        // is expected to render as zero.
        var empty = await client.GetStringAsync("/");
        Assert.Contains("₺ 0", empty);

        factory.WithDb(db =>
        {
            db.Ayarlar.Add(new Ayar { FirmaAdi = "Deneme Telefon" });
            var urun = new Urun { Ad = "Kılıf", SatisFiyat = 150, Stok = 3 };
            // This sale is not cancelled and totals 300. It is the only figure the dashboard
            // should add up.
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Nakit", Toplam = 300, Kalemler = { new SatisKalem { Urun = urun, Adet = 2, Fiyat = 150, Toplam = 300 } } });
            // The 999 sale is flagged IptalMi. The page must still show 300, which proves that
            // cancelled sales are left out of the totals.
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Nakit", Toplam = 999, IptalMi = true, Kalemler = { new SatisKalem { Urun = urun, Adet = 1, Fiyat = 999, Toplam = 999 } } });
            // This device product has one unit in Stokta state. Its name is expected to appear on
            // the dashboard.
            db.CihazUrunleri.Add(new CihazUrun { UrunAdi = "Galaxy A55", Marka = "Samsung", Model = "A55", AktifMi = true, OlusturmaTarihi = DateTime.Now,
                Stoklar = { new CihazStok { IMEI1 = "351234567890123", StokDurumu = CihazStokDurumu.Stokta, GirisTarihi = DateTime.Now } } });
        });

        var page = await client.GetStringAsync("/");
        Assert.Contains("Deneme Telefon", page);
        Assert.Contains("₺ 300", page);
        Assert.Contains("Galaxy A55", page);
    }

    [Fact]
    public async Task ExistingDatabaseWithMigrationHistory_GetsTheSaleCancellationColumnsAtStart()
    {
        using var factory = new ServerFactory();
        // A database of the earlier version: its history lists the migrations before the sale cancellation ones.
        factory.WithDb(db => db.Database.ExecuteSqlRaw(
            "ALTER TABLE Satislar DROP COLUMN IptalMi; ALTER TABLE Satislar DROP COLUMN IptalTarihi; ALTER TABLE Satislar DROP COLUMN IptalAciklama;" +
            "ALTER TABLE CihazSatislari DROP COLUMN IptalMi; ALTER TABLE CihazSatislari DROP COLUMN IptalTarihi; ALTER TABLE CihazSatislari DROP COLUMN IptalAciklama;" +
            "CREATE TABLE __EFMigrationsHistory(MigrationId TEXT NOT NULL PRIMARY KEY, ProductVersion TEXT NOT NULL); INSERT INTO __EFMigrationsHistory VALUES" +
            " ('20261010202500_ServisTeslimOdemeTipi', '10.0.0'), ('20261011003000_ServisFotograflari', '10.0.0'), ('20261011010000_ServisFotoAktarimOnaylari', '10.0.0');"));

        // WithWebHostBuilder starts a fresh host over the same database, so startup has to add the
        // dropped cancellation columns. The dashboard's cancelled-sale filter reads IptalMi, so
        // the page only renders if that column is back.
        using var upgraded = factory.WithWebHostBuilder(_ => { });
        Assert.Contains("₺ 0", await upgraded.CreateClient().GetStringAsync("/"));
    }

    [Fact]
    public async Task PrivacyAndErrorPagesRenderWithLayout()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // Privacy is checked for the layout's stylesheet link, which shows the shared layout was
        // applied. Error is checked for its request number label.
        Assert.Contains("bootstrap.min.css", await client.GetStringAsync("/Home/Privacy"));
        Assert.Contains("İstek No", await client.GetStringAsync("/Home/Error"));
    }
}
