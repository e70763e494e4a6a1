using PerakendeSatis.Models;

namespace PerakendeSatis.Services;

/// <summary>Builds sale lines with their unit cost; USD-priced products are costed at the USD offer the cart was priced with.</summary>
public sealed class ProductPricingService
{
    private readonly IMarketRates _rates;

    public ProductPricingService(IMarketRates rates) => _rates = rates;

    public static bool IsUsd(Urun urun) => urun.FiyatParaBirimi == "USD";

    /// <summary>Throws InvalidOperationException when a USD product has no valid offer for quoteId.</summary>
    public SatisKalem CreateSaleLine(Urun urun, int adet, decimal birimFiyat, string? quoteId)
    {
        var kalem = new SatisKalem { UrunId = urun.Id, Urun = urun, Adet = adet, Fiyat = birimFiyat, Toplam = birimFiyat * adet, BirimMaliyet = urun.AlisFiyat };
        if (!IsUsd(urun)) return kalem;

        var quote = _rates.RequireUsd(quoteId ?? string.Empty);
        kalem.UygulananUsdKur = quote.Sell;
        kalem.KurTarihi = quote.SourceTime;
        kalem.UsdAlisFiyat = urun.UsdAlisFiyat;
        kalem.UsdSatisFiyat = urun.UsdSatisFiyat;
        // Without a USD purchase price the cost stays unknown, so reports fall back to AlisFiyat and count it as estimated.
        kalem.BirimMaliyet = urun.UsdAlisFiyat is decimal usdAlis ? Math.Round(usdAlis * quote.Sell, 2) : null;
        return kalem;
    }

    /// <summary>Unit cost times quantity; lines stored without a unit cost use the product's current AlisFiyat.</summary>
    public static decimal LineCost(SatisKalem kalem) => (kalem.BirimMaliyet ?? kalem.Urun.AlisFiyat) * kalem.Adet;
}
