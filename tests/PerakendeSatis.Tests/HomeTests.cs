using PerakendeSatis.Models;

namespace PerakendeSatis.Tests;

public class HomeTests
{
    [Fact]
    public async Task Dashboard_ShowsZerosOnFreshDatabase_ThenFiguresFromRows()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        var empty = await client.GetStringAsync("/");
        Assert.Contains("₺ 0", empty);

        factory.WithDb(db =>
        {
            db.Ayarlar.Add(new Ayar { FirmaAdi = "Deneme Telefon" });
            var urun = new Urun { Ad = "Kılıf", SatisFiyat = 150, Stok = 3 };
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Nakit", Toplam = 300, Kalemler = { new SatisKalem { Urun = urun, Adet = 2, Fiyat = 150, Toplam = 300 } } });
            db.Satislar.Add(new Satis { Tarih = DateTime.Now, OdemeTipi = "Nakit", Toplam = 999, IptalMi = true, Kalemler = { new SatisKalem { Urun = urun, Adet = 1, Fiyat = 999, Toplam = 999 } } });
            db.CihazUrunleri.Add(new CihazUrun { UrunAdi = "Galaxy A55", Marka = "Samsung", Model = "A55", AktifMi = true, OlusturmaTarihi = DateTime.Now,
                Stoklar = { new CihazStok { IMEI1 = "351234567890123", StokDurumu = CihazStokDurumu.Stokta, GirisTarihi = DateTime.Now } } });
        });

        var page = await client.GetStringAsync("/");
        Assert.Contains("Deneme Telefon", page);
        Assert.Contains("₺ 300", page);
        Assert.Contains("Galaxy A55", page);
    }

    [Fact]
    public async Task PrivacyAndErrorPagesRenderWithLayout()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        Assert.Contains("bootstrap.min.css", await client.GetStringAsync("/Home/Privacy"));
        Assert.Contains("İstek No", await client.GetStringAsync("/Home/Error"));
    }
}
