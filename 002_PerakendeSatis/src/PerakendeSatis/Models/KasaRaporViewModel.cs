/*
 * Data holder for the daily till report: product cost with counts of lines whose cost was
 * estimated or USD-rate based, service takings with a net correction and a count of older records,
 * device sales with gross profit, and day-level turnover, expense, profit and sale counts. Service
 * and device takings are each split by payment type, and SonSatislar lists recent sales.
 */
namespace PerakendeSatis.Models;

/// <summary>Rapor/Kasa: today's till by source (product, service, device) and payment type.</summary>
public class KasaRaporViewModel
{
    public DateTime Tarih { get; set; }
    public decimal UrunMaliyeti { get; set; }
    public int TahminiMaliyetliKalemSayisi { get; set; }
    public int UsdKurBazliKalemSayisi { get; set; }
    public decimal ServisKasaToplam { get; set; }
    public decimal ServisNakit { get; set; }
    public decimal ServisKart { get; set; }
    public decimal ServisHavale { get; set; }
    public decimal ServisDuzeltmeNet { get; set; }
    public int EskiServisKayitSayisi { get; set; }
    public decimal CihazSatisToplam { get; set; }
    public decimal CihazBrutKar { get; set; }
    public decimal CihazNakit { get; set; }
    public decimal CihazKart { get; set; }
    public decimal CihazHavale { get; set; }
    public decimal CihazCari { get; set; }
    public decimal GunlukCiro { get; set; }
    public decimal GunlukGider { get; set; }
    public decimal GunlukBrutKar { get; set; }
    public decimal GunlukKar { get; set; }
    public int SatisSayisi { get; set; }
    public int SatilanUrunAdedi { get; set; }
    public decimal NakitCiro { get; set; }
    public decimal KartCiro { get; set; }
    public decimal HavaleCiro { get; set; }
    public List<KasaSatisOzetViewModel> SonSatislar { get; set; } = new();
}
