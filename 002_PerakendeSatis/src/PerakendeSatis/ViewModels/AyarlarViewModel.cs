/*
 * Plain view models carrying form input and display data for the settings page, the service lock
 * password forms, device products, stock, sales and service lock checks. Only the service lock
 * forms and the lock verification model declare validation attributes, which MVC model validation
 * checks when an instance is bound. The other models do no validation of their own, and collection
 * and nested properties start non-null so views can read them without null checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PerakendeSatis.Data;
using PerakendeSatis.Security;
namespace PerakendeSatis.ViewModels;
/// <summary>
/// Holds the settings page state; the nested models and lists are created up front, while
/// RemotePairingResult and OlusturulanKurtarmaKodu stay null until set.
/// </summary>
public class AyarlarViewModel
{
    public Ayar Ayar { get; set; } = new Ayar();
    public ServisKilitAyarViewModel ServisKilidi { get; set; } = new ServisKilitAyarViewModel();
    public ServisKilitSifirlamaViewModel ServisKilidiSifirlama { get; set; } = new ServisKilitSifirlamaViewModel();
    public ServisKilitDegistirmeViewModel ServisKilidiDegistirme { get; set; } = new ServisKilitDegistirmeViewModel();
    public string MobilePairingCode { get; set; } = string.Empty;
    public MobilePairingResult? RemotePairingResult { get; set; }
    public PairingRegistryClientStatus RemotePairingStatus { get; set; } = new PairingRegistryClientStatus();
    public List<PairedMobileDeviceInfo> PairedMobileDevices { get; set; } = new List<PairedMobileDeviceInfo>();
    public BulutYedekAyari BulutYedekAyari { get; set; } = new BulutYedekAyari();
    public string? OlusturulanKurtarmaKodu { get; set; }

    /// <summary>
    /// True only when KlasorYolu exactly equals one of two marker strings; the comparison is
    /// ordinal and case-sensitive, so null or any other value gives false.
    /// </summary>
    public bool BulutYedekTalebiVarMi
    {
        get
        {
            var marker = BulutYedekAyari.KlasorYolu;
            return marker == "CLOUD_REQUEST_PENDING" || marker == "CLOUD_REQUEST_QUEUED";
        }
    }
}
/// <summary>
/// Required rejects null, empty and whitespace-only input; MinLength(6) counts characters, so
/// "abcde" fails and "abcdef" passes, and Compare needs SifreTekrar to equal YeniSifre exactly.
/// </summary>
public class ServisKilitAyarViewModel 
{
    /// <summary>
    /// A display flag with no validation attribute, so it never blocks a valid form.
    /// </summary>
    public bool ServisKilidiVarMi { get; set; }
    [Required(ErrorMessage = "Yeni sifre zorunludur.")] 
    [MinLength(6, ErrorMessage = "Sifre en az 6 karakter olmalidir.")] 
    public string YeniSifre { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Sifre tekrar zorunludur.")] 
    [Compare(nameof(YeniSifre), ErrorMessage = "Sifre tekrar ayni olmali.")] 
    public string SifreTekrar { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Guvenlik sorusu zorunludur.")] 
    public string GuvenlikSorusu { get; set; } = string.Empty;
    [Required(ErrorMessage = "Guvenlik cevabi zorunludur.")] 
    public string GuvenlikCevabi { get; set; } = string.Empty; 
}
/// <summary>
/// A reset needs both the security answer and the recovery code, plus a new password with its
/// repeat and a new security question and answer.
/// </summary>
public class ServisKilitSifirlamaViewModel 
{
    public bool ServisKilidiVarMi { get; set; } 
    /// <summary>
    /// Shown to the user and not validated, so posting it back empty does not fail validation.
    /// </summary>
    public string MevcutGuvenlikSorusu { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Guvenlik cevabi zorunludur.")] 
    public string GuvenlikCevabi { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Kurtarma kodu zorunludur.")] 
    public string KurtarmaKodu { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Yeni sifre zorunludur.")] 
    [MinLength(6, ErrorMessage = "Sifre en az 6 karakter olmalidir.")] 
    public string YeniSifre { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Sifre tekrar zorunludur.")] 
    [Compare(nameof(YeniSifre), ErrorMessage = "Sifre tekrar ayni olmali.")] 
    public string SifreTekrar { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Yeni guvenlik sorusu zorunludur.")] 
    public string YeniGuvenlikSorusu { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Yeni guvenlik cevabi zorunludur.")] 
    public string YeniGuvenlikCevabi { get; set; } = string.Empty; 
} 
/// <summary>
/// A change needs the current password along with the new password and a new security question and
/// answer.
/// </summary>
public class ServisKilitDegistirmeViewModel 
{
    public bool ServisKilidiVarMi { get; set; }
    [Required(ErrorMessage = "Mevcut sifre zorunludur.")] 
    public string MevcutSifre { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Yeni sifre zorunludur.")] 
    [MinLength(6, ErrorMessage = "Sifre en az 6 karakter olmalidir.")] 
    public string YeniSifre { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Sifre tekrar zorunludur.")] 
    [Compare(nameof(YeniSifre), ErrorMessage = "Sifre tekrar ayni olmali.")] 
    public string SifreTekrar { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Yeni guvenlik sorusu zorunludur.")] 
    public string YeniGuvenlikSorusu { get; set; } = string.Empty; 
    [Required(ErrorMessage = "Yeni guvenlik cevabi zorunludur.")] 
    public string YeniGuvenlikCevabi { get; set; } = string.Empty; 
} 
/// <summary>
/// There are no validation attributes, so values such as a negative SatisFiyati pass model
/// validation; AktifMi starts true, and Aciklama is nullable but defaults to an empty string.
/// </summary>
public class CihazUrunFormViewModel
{
    public string UrunAdi { get; set; } = string.Empty;
    public string Marka { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public CihazKategori Kategori { get; set; }
    public CihazDurumu CihazDurumu { get; set; }
    public decimal SatisFiyati { get; set; }
    public string? Aciklama { get; set; } = string.Empty;
    public bool AktifMi { get; set; } = true;
    public string? KimdenAlindiAdSoyad { get; set; }
    public string? KimdenAlindiTcNo { get; set; }
    public string? KimdenAlindiTelefonNo { get; set; }
}
public class CihazStokFormViewModel
{
    public int CihazUrunId { get; set; }
    public string IMEI1 { get; set; } = string.Empty;
    public string? IMEI2 { get; set; }
    public string? SeriNo { get; set; }
    public decimal AlisFiyati { get; set; }
    public string Tedarikci { get; set; } = string.Empty;
    public CihazStokDurumu StokDurumu { get; set; } = CihazStokDurumu.Stokta;
    /// <summary>
    /// The default is taken from the local clock when the instance is built, so a bound form
    /// without this field gets the binding time.
    /// </summary>
    public DateTime GirisTarihi { get; set; } = DateTime.Now;
    public CihazSatisTipi? CihazSatisTipi { get; set; }
    public string? Barkod { get; set; }
    public string? RafKodu { get; set; }
    public string? Not { get; set; }
}
/// <summary>
/// The count properties are set by the caller and are not derived from StokKayitlari or SonSatislar
/// here.
/// </summary>
public class CihazUrunDetayViewModel
{
    public CihazUrun Urun { get; set; } = new CihazUrun();
    public List<CihazStok> StokKayitlari { get; set; } = new List<CihazStok>();
    public CihazStokFormViewModel YeniStok { get; set; } = new CihazStokFormViewModel();
    public int StoktaAdedi { get; set; }
    public int SatilanAdedi { get; set; }
    public int ToplamStokKaydi { get; set; }
    public int SatisaUygunStokAdedi { get; set; }
    public int ToplamSatisAdedi { get; set; }
    public List<CihazSatis> SonSatislar { get; set; } = new List<CihazSatis>();
}
/// <summary>
/// The nullable enum filters stay null when the request omits them, while Durum and StokGorunumu
/// start as "Tumu".
/// </summary>
public class CihazUrunListeViewModel
{
    public List<CihazUrun> Urunler { get; set; } = new List<CihazUrun>();
    public CihazKategori? Kategori { get; set; }

    public CihazDurumu? CihazDurumu { get; set; }

    public string? ImeiArama { get; set; }

    public string Durum { get; set; } = "Tumu";

    public string StokGorunumu { get; set; } = "Tumu";
}
/// <summary>
/// The SelectListItem lists feed drop-downs for stock, Cari and payment options, and Form carries
/// the posted sale values.
/// </summary>
public class CihazSatisHazirlikViewModel
{
    public CihazUrun Urun { get; set; } = new CihazUrun();
    public int StoktaAdedi { get; set; }
    public bool SatisaUygunMu { get; set; }
    public CihazSatisFormViewModel Form { get; set; } = new CihazSatisFormViewModel();
    public List<SelectListItem> StokSecenekleri { get; set; } = new List<SelectListItem>();
    public List<SelectListItem> CariSecenekleri { get; set; } = new List<SelectListItem>();
    public List<CihazCariBilgiViewModel> CariBilgileri { get; set; } = new List<CihazCariBilgiViewModel>();
    public List<SelectListItem> OdemeTipiSecenekleri { get; set; } = new List<SelectListItem>();
}

public class CihazCariBilgiViewModel
{
    public int Id { get; set; }
    public string AdSoyad { get; set; } = string.Empty;
    public string? Telefon { get; set; }
}
/// <summary>
/// OdemeTipi starts as "Nakit"; IndirimOrani and CariId stay null when not given, and nothing here
/// validates the price or discount.
/// </summary>
public class CihazSatisFormViewModel
{
    public int CihazUrunId { get; set; }
    public int CihazStokId { get; set; }
    public string SatinAlanAdSoyad { get; set; } = string.Empty;
    public decimal SatisFiyati { get; set; }
    public decimal? IndirimOrani { get; set; }
    public string OdemeTipi { get; set; } = "Nakit";
    public string? TelefonNumarasi { get; set; }
    public string? FaturaNumarasi { get; set; }
    public string? CihazSatisNumarasi { get; set; }
    public string? Not { get; set; }
    public int? CariId { get; set; }
}
/// <summary>
/// Only the password is required; ServisKilidiTanimsiz is a display flag and is not validated.
/// </summary>
public class ServisKilitDogrulamaViewModel
{
    public int ServisId { get; set; }
    public string MusteriAd { get; set; } = string.Empty;
    public string Cihaz { get; set; } = string.Empty;
    [Required(ErrorMessage = "Servis kilit sifresi zorunludur.")]
    public string ServisKilitSifresi { get; set; } = string.Empty;
    public bool ServisKilidiTanimsiz { get; set; }
}
