namespace PerakendeSatis.Models;

/// <summary>A device product with its first stock unit; normalised in place before the rules run.</summary>
public sealed class RemoteDeviceProductCreateRequest
{
    public string UrunAdi { get; set; } = string.Empty;
    public string Marka { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public CihazKategori Kategori { get; set; } = CihazKategori.CepTelefonu;
    public CihazDurumu CihazDurumu { get; set; } = CihazDurumu.Sifir;
    public string IMEI1 { get; set; } = string.Empty;
    public string? IMEI2 { get; set; }
    public string? SeriNo { get; set; }
    public string? Barkod { get; set; }
    public decimal AlisFiyati { get; set; }
    public decimal SatisFiyati { get; set; }
    public string Tedarikci { get; set; } = string.Empty;
    public CihazSatisTipi CihazSatisTipi { get; set; } = CihazSatisTipi.Sifir;
    public string? RafKodu { get; set; }
    public string? Not { get; set; }
}

/// <summary>A further stock unit of a device product; CihazUrunId is set from the route.</summary>
public sealed class RemoteDeviceStockCreateRequest
{
    public int CihazUrunId { get; set; }
    public string IMEI1 { get; set; } = string.Empty;
    public string? IMEI2 { get; set; }
    public string? SeriNo { get; set; }
    public string? Barkod { get; set; }
    public decimal AlisFiyati { get; set; }
    public string Tedarikci { get; set; } = string.Empty;
    public CihazSatisTipi CihazSatisTipi { get; set; } = CihazSatisTipi.Sifir;
    public string? RafKodu { get; set; }
    public string? Not { get; set; }
}

/// <summary>The sale of one device stock unit, to a walk-in buyer or on a current account.</summary>
public sealed class RemoteDeviceSaleRequest
{
    public int CihazUrunId { get; set; }
    public int CihazStokId { get; set; }
    public int? CariId { get; set; }
    public decimal SatisFiyati { get; set; }
    public string SatinAlanAdSoyad { get; set; } = string.Empty;
    public string? TelefonNumarasi { get; set; }
    public string? FaturaNumarasi { get; set; }
    public string? CihazSatisNumarasi { get; set; }
    public string OdemeTipi { get; set; } = string.Empty;
    public string? Not { get; set; }
}
