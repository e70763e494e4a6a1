namespace PerakendeSatis.Models;

/// <summary>Form of Gider/Create; Kategori "__yeni__" takes the name typed in YeniKategori.</summary>
public class GiderCreateViewModel
{
    public string? Kategori { get; set; }
    public string? YeniKategori { get; set; }
    public string? Aciklama { get; set; }
    public string? TutarInput { get; set; }
    public List<string> Kategoriler { get; set; } = new();
}
