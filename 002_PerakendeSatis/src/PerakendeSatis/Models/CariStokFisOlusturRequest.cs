namespace PerakendeSatis.Models;

/// <summary>JSON body that issues stock to a current account: the product lines and an optional description.</summary>
public class CariStokFisOlusturRequest
{
    public int CariId { get; set; }
    public string? Aciklama { get; set; }
    public List<CariStokFisKalemRequest>? Kalemler { get; set; }
}

/// <summary>One product line of a stock slip request; a missing unit price falls back to the product's dealer price.</summary>
public class CariStokFisKalemRequest
{
    public int UrunId { get; set; }
    public int Adet { get; set; }
    public decimal? BirimFiyat { get; set; }
}
