/*
 * Builds MVC report pages from the EF Core context: a daily till summary, a best-seller list, a
 * stock list with its Excel export, and an expense report with period filters. Most actions load
 * rows with a query and then split, group and sum the loaded lists in memory. Kasa and Gider both
 * take "today" as the half-open range from DateTime.Today up to tomorrow's midnight, and both
 * price product lines through ProductPricingService.LineCost. No state is kept between actions
 * beyond the injected context.
 */
using System.Globalization;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers
{
    public class RaporController : Controller
    {
        /// <summary>
        /// Used only for reads in the actions shown; nothing is added or saved through it.
        /// </summary>
        private readonly AppDbContext _context;

        public RaporController(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Sales are split into service and product groups by Kaynak. Records whose Kaynak is null
        /// or empty are classed by whether they have line items.
        /// </summary>
        public IActionResult Kasa()
        {
            // Every query in this action uses the half-open window [bugun, yarin), so a record
            // stamped exactly at tomorrow's midnight is left out.
            var bugun = DateTime.Today;
            var yarin = bugun.AddDays(1);

            var satislar = _context.Satislar
                .AsNoTracking()
                .Include(x => x.Kalemler)
                .ThenInclude(x => x.Urun)
                .Where(x => !x.IptalMi && x.Tarih >= bugun && x.Tarih < yarin)
                .OrderByDescending(x => x.Tarih)
                .ToList();

            // Service till money is Kaynak "Servis", or a record with empty Kaynak and no lines.
            // Cari records are dropped here, so a null-Kaynak, zero-line sale paid "Nakit" counts,
            // while the same sale marked "Cari" does not.
            var servisSatislari = satislar
                .Where(x => x.Kaynak == "Servis" || (string.IsNullOrEmpty(x.Kaynak) && x.Kalemler.Count == 0))
                .Where(x => x.OdemeTipi != "Cari")
                .ToList();

            // No Cari filter applies here, so product sales on account still count toward
            // urunCiro. A sale whose Kaynak is some other non-empty value lands in neither list.
            var urunSatislari = satislar
                .Where(x => x.Kaynak == "Urun" || (string.IsNullOrEmpty(x.Kaynak) && x.Kalemler.Count > 0))
                .ToList();

            var giderler = _context.Giderler
                .AsNoTracking()
                .Where(x => x.Tarih >= bugun && x.Tarih < yarin)
                .ToList();

            var finansHareketleri = _context.ServisFinansHareketleri
                .AsNoTracking()
                .Where(x => x.HareketTarihi >= bugun && x.HareketTarihi < yarin)
                .ToList();

            var cihazSatislari = _context.CihazSatislari
                .AsNoTracking()
                .Include(x => x.CihazUrun)
                .Where(x => !x.IptalMi && x.SatisTarihi >= bugun && x.SatisTarihi < yarin)
                .OrderByDescending(x => x.SatisTarihi)
                .ToList();

            // Movements of type TeslimSonrasiUcretAzalisi are subtracted and every other type is
            // added. For example, +200 and a 50 decrease net to 150.
            var servisDuzeltmeNet = finansHareketleri.Sum(x => x.HareketTipi == "TeslimSonrasiUcretAzalisi" ? -x.Tutar : x.Tutar);
            var cihazSatisToplam = cihazSatislari.Sum(x => x.SatisFiyati);

            var urunCiro = urunSatislari.Sum(x => x.Toplam);
            var gunlukGider = giderler.Sum(x => x.Tutar);
            var urunMaliyeti = urunSatislari.SelectMany(x => x.Kalemler).Sum(ProductPricingService.LineCost);
            // Gross profit here covers product sales only. Device profit is reported separately as
            // CihazBrutKar, and expenses are taken off later for GunlukKar.
            var gunlukBrutKar = urunCiro - urunMaliyeti;
            // Merges all of today's sales with device sales into one list. It is re-sorted after
            // Concat because each source was only ordered on its own, and then cut to the ten
            // newest. A null Kaynak is shown as "Servis" when there are no lines and "Urun"
            // otherwise.
            var sonSatislar = satislar
                .Select(x => new KasaSatisOzetViewModel
                {
                    Id = x.Id,
                    Tarih = x.Tarih,
                    SatisKaynagi = x.Kaynak ?? (x.Kalemler.Count == 0 ? "Servis" : "Urun"),
                    OdemeTipi = x.OdemeTipi,
                    Aciklama = x.Kalemler.Count > 0
                        ? $"{x.Kalemler.Sum(k => k.Adet)} adet urun satisi"
                        : x.OdemeTipi == "Cari"
                            ? "Servis cari kaydi (tahsil edilmedi)"
                            : "Servis teslim tahsilati",
                    UrunAdedi = x.Kalemler.Sum(k => k.Adet),
                    Toplam = x.Toplam
                })
                .Concat(cihazSatislari.Select(x => new KasaSatisOzetViewModel
                {
                    Id = x.Id,
                    Tarih = x.SatisTarihi,
                    SatisKaynagi = "Cihaz",
                    OdemeTipi = x.OdemeTipi,
                    Aciklama = string.IsNullOrWhiteSpace(x.CihazUrun?.UrunAdi) ? "Cihaz satisi" : x.CihazUrun.UrunAdi!,
                    UrunAdedi = 1,
                    Toplam = x.SatisFiyati
                }))
                .OrderByDescending(x => x.Tarih)
                .Take(10)
                .ToList();

            // TahminiMaliyetliKalemSayisi counts product lines with no stored BirimMaliyet.
            // EskiServisKayitSayisi counts service records with empty Kaynak. For example, ciro
            // 1000, line cost 600 and expenses 150 give GunlukBrutKar 400 and GunlukKar 250.
            var model = new KasaRaporViewModel
            {
                Tarih = bugun,
                UrunMaliyeti = urunMaliyeti,
                TahminiMaliyetliKalemSayisi = urunSatislari
                    .SelectMany(x => x.Kalemler)
                    .Count(x => x.BirimMaliyet == null),
                UsdKurBazliKalemSayisi = urunSatislari
                    .SelectMany(x => x.Kalemler)
                    .Count(x => x.UygulananUsdKur.HasValue),
                ServisKasaToplam = servisSatislari.Sum(x => x.Toplam),
                ServisNakit = servisSatislari.Where(x => x.OdemeTipi == "Nakit").Sum(x => x.Toplam),
                ServisKart = servisSatislari.Where(x => x.OdemeTipi == "Kart").Sum(x => x.Toplam),
                ServisHavale = servisSatislari.Where(x => x.OdemeTipi == "Havale").Sum(x => x.Toplam),
                ServisDuzeltmeNet = servisDuzeltmeNet,
                EskiServisKayitSayisi = servisSatislari.Count(x => string.IsNullOrEmpty(x.Kaynak)),
                CihazSatisToplam = cihazSatisToplam,
                CihazBrutKar = cihazSatisToplam - cihazSatislari.Sum(x => x.AlisFiyati),
                CihazNakit = cihazSatislari.Where(x => x.OdemeTipi == "Nakit").Sum(x => x.SatisFiyati),
                CihazKart = cihazSatislari.Where(x => x.OdemeTipi == "Kart").Sum(x => x.SatisFiyati),
                CihazHavale = cihazSatislari.Where(x => x.OdemeTipi == "Havale").Sum(x => x.SatisFiyati),
                CihazCari = cihazSatislari.Where(x => x.OdemeTipi == "Cari").Sum(x => x.SatisFiyati),
                GunlukCiro = urunCiro,
                GunlukGider = gunlukGider,
                GunlukBrutKar = gunlukBrutKar,
                GunlukKar = gunlukBrutKar - gunlukGider,
                SatisSayisi = urunSatislari.Count,
                SatilanUrunAdedi = urunSatislari.SelectMany(x => x.Kalemler).Sum(x => x.Adet),
                NakitCiro = urunSatislari.Where(x => x.OdemeTipi == "Nakit").Sum(x => x.Toplam),
                KartCiro = urunSatislari.Where(x => x.OdemeTipi == "Kart").Sum(x => x.Toplam),
                HavaleCiro = urunSatislari.Where(x => x.OdemeTipi == "Havale").Sum(x => x.Toplam),
                SonSatislar = sonSatislar
            };

            return View(model);
        }

        /// <summary>
        /// All-time ranking over sales that are not cancelled. The cancellation filter runs in the
        /// query through the Satis navigation, while grouping runs in memory after ToList. Lines
        /// are grouped by product name, so distinct products that share a name are merged. The
        /// result is the top 20 by quantity, passed to the view as an anonymous type.
        /// </summary>
        public IActionResult EnCokSatanlar()
        {
            var urunler = _context.SatisKalemleri
                .Include(x => x.Urun)
                .Where(x => !x.Satis.IptalMi)
                .ToList()
                .GroupBy(x => x.Urun.Ad)
                .Select(g => new
                {
                    Urun = g.Key,
                    Adet = g.Sum(x => x.Adet),
                    Ciro = g.Sum(x => x.Toplam)
                })
                .OrderByDescending(x => x.Adet)
                .Take(20)
                .ToList();

            return View(urunler);
        }

        /// <summary>
        /// Ascending stock puts the lowest-stock products first.
        /// </summary>
        public IActionResult Stok()
        {
            var urunler = _context.Urunler
                .OrderBy(x => x.Stok)
                .ToList();

            return View(urunler);
        }

        /// <summary>
        /// Rows are sorted by stock, then by name. Row 1 is the header, so product i goes to row i
        /// + 2.
        /// </summary>
        public IActionResult StokExcel()
        {
            var urunler = _context.Urunler
                .AsNoTracking()
                .OrderBy(x => x.Stok)
                .ThenBy(x => x.Ad)
                .ToList();

            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Stok Durumu");

            worksheet.Cell(1, 1).Value = "Urun";
            worksheet.Cell(1, 2).Value = "Barkod";
            worksheet.Cell(1, 3).Value = "Stok";
            worksheet.Cell(1, 4).Value = "Durum";

            for (var index = 0; index < urunler.Count; index++)
            {
                var urun = urunler[index];
                var row = index + 2;

                worksheet.Cell(row, 1).Value = urun.Ad;
                worksheet.Cell(row, 2).Value = urun.Barkod;
                worksheet.Cell(row, 3).Value = urun.Stok;
                worksheet.Cell(row, 4).Value = GetStockStatusText(urun.Stok);
            }

            var header = worksheet.Range(1, 1, 1, 4);
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.LightGray;
            // Runs after all cells are written, so column widths fit the data as well as the
            // header.
            worksheet.Columns().AdjustToContents();

            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            stream.Position = 0;

            // The file name uses local time, down to the minute.
            var fileName = $"stok-durumu-{DateTime.Now:yyyyMMdd-HHmm}.xlsx";
            return File(
                stream.ToArray(),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                fileName);
        }

        /// <summary>
        /// donem picks a preset period: gunluk, haftalik, aylik or tum. Any explicit date bound
        /// overrides it. bitis is inclusive of its whole day.
        /// </summary>
        public IActionResult Gider(string donem = "gunluk", DateTime? baslangic = null, DateTime? bitis = null)
        {
            // A reversed range is swapped, so 10th to 3rd is treated as 3rd to 10th.
            if (baslangic.HasValue && bitis.HasValue && baslangic.Value.Date > bitis.Value.Date)
            {
                var temp = baslangic;
                baslangic = bitis;
                bitis = temp;
            }

            var bugun = DateTime.Today;
            var yarin = bugun.AddDays(1);
            var culture = CultureInfo.GetCultureInfo("tr-TR");
            var firstDay = culture.DateTimeFormat.FirstDayOfWeek;
            // Days since the culture's first day of the week. If the first day is Monday (1) and
            // today is Sunday (0), then (0 - 1 + 7) % 7 = 6, so the week began six days ago.
            var gun = ((int)bugun.DayOfWeek - (int)firstDay + 7) % 7;
            var haftaBaslangic = bugun.AddDays(-gun);
            var ayBaslangic = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

            // Normalizes case and whitespace so "Aylik " matches "aylik". An empty value falls
            // back to daily.
            var secilenDonem = string.IsNullOrWhiteSpace(donem)
                ? "gunluk"
                : donem.Trim().ToLowerInvariant();

            DateTime? filtreBaslangic = null;
            DateTime? filtreBitisExclusive = null;
            var secilenDonemBaslik = "Bugün";

            // If only one bound is given, the other stays null and that side is left open. bitis
            // is turned into an exclusive limit at the next midnight.
            if (baslangic.HasValue || bitis.HasValue)
            {
                secilenDonem = "ozel";
                filtreBaslangic = baslangic?.Date;
                filtreBitisExclusive = bitis?.Date.AddDays(1);
                secilenDonemBaslik = "Özel Tarih Aralığı";
            }
            else
            {
                // "tum" leaves both bounds null, so nothing is filtered. Any unknown value is
                // rewritten to "gunluk" so the view shows the period that was actually applied.
                switch (secilenDonem)
                {
                    case "haftalik":
                        filtreBaslangic = haftaBaslangic;
                        filtreBitisExclusive = yarin;
                        secilenDonemBaslik = "Bu Hafta";
                        break;
                    case "aylik":
                        filtreBaslangic = ayBaslangic;
                        filtreBitisExclusive = yarin;
                        secilenDonemBaslik = "Bu Ay";
                        break;
                    case "tum":
                        secilenDonemBaslik = "Tüm Kayıtlar";
                        break;
                    default:
                        secilenDonem = "gunluk";
                        filtreBaslangic = bugun;
                        filtreBitisExclusive = yarin;
                        secilenDonemBaslik = "Bugün";
                        break;
                }
            }

            // Every expense is loaded, because the today, week, month and total figures are needed
            // whatever filter is chosen.
            var tumGiderler = _context.Giderler
                .AsNoTracking()
                .ToList();

            var filtreliGiderler = tumGiderler.AsEnumerable();
            if (filtreBaslangic.HasValue)
            {
                filtreliGiderler = filtreliGiderler.Where(x => x.Tarih >= filtreBaslangic.Value);
            }

            if (filtreBitisExclusive.HasValue)
            {
                filtreliGiderler = filtreliGiderler.Where(x => x.Tarih < filtreBitisExclusive.Value);
            }
            var giderler = filtreliGiderler
                .OrderByDescending(x => x.Tarih)
                .ToList();

            var bugunGider = tumGiderler
                .Where(x => x.Tarih >= bugun && x.Tarih < yarin)
                .Sum(x => x.Tutar);

            var haftaGider = tumGiderler
                .Where(x => x.Tarih >= haftaBaslangic && x.Tarih < yarin)
                .Sum(x => x.Tutar);

            var ayGider = tumGiderler
                .Where(x => x.Tarih >= ayBaslangic && x.Tarih < yarin)
                .Sum(x => x.Tutar);

            var toplamGider = tumGiderler.Sum(x => x.Tutar);

            // Daily revenue here takes every non-cancelled sale of today, whatever its Kaynak or
            // payment type. Device sales and the net service adjustment are added on top.
            var satislar = _context.Satislar
                .AsNoTracking()
                .Include(x => x.Kalemler)
                .ThenInclude(x => x.Urun)
                .Where(x => !x.IptalMi && x.Tarih >= bugun && x.Tarih < yarin)
                .ToList();

            var finansHareketleri = _context.ServisFinansHareketleri
                .AsNoTracking()
                .Where(x => x.HareketTarihi >= bugun && x.HareketTarihi < yarin)
                .ToList();

            var cihazSatislari = _context.CihazSatislari
                .AsNoTracking()
                .Where(x => !x.IptalMi && x.SatisTarihi >= bugun && x.SatisTarihi < yarin)
                .ToList();

            var servisDuzeltmeNet = finansHareketleri.Sum(x => x.HareketTipi == "TeslimSonrasiUcretAzalisi" ? -x.Tutar : x.Tutar);
            var gunlukCiro = satislar.Sum(x => x.Toplam) + cihazSatislari.Sum(x => x.SatisFiyati) + servisDuzeltmeNet;
            // Cost is product line cost plus the purchase price of devices sold today.
            var gunlukMaliyet = satislar.SelectMany(x => x.Kalemler).Sum(ProductPricingService.LineCost) + cihazSatislari.Sum(x => x.AlisFiyati);

            // GunlukKar always subtracts today's expenses, not the selected period's. For example,
            // ciro 1000, cost 700 and today's expenses 100 give 200.
            var model = new GiderRaporViewModel
            {
                Giderler = giderler,
                Donem = secilenDonem,
                Baslangic = baslangic?.Date,
                Bitis = bitis?.Date,
                SeciliDonemBaslik = secilenDonemBaslik,
                SeciliDonemGider = giderler.Sum(x => x.Tutar),
                BugunGider = bugunGider,
                HaftaGider = haftaGider,
                AyGider = ayGider,
                ToplamGider = toplamGider,
                GunlukCiro = gunlukCiro,
                GunlukKar = gunlukCiro - gunlukMaliyet - bugunGider
            };

            return View(model);
        }

        /// <summary>
        /// Stock below 5 is Kritik, 5 to 14 is Az, and 15 or more is Yeterli. Negative stock also
        /// reads as Kritik.
        /// </summary>
        private static string GetStockStatusText(int stok)
        {
            if (stok < 5)
            {
                return "Kritik";
            }

            if (stok < 15)
            {
                return "Az";
            }

            return "Yeterli";
        }
    }
}
