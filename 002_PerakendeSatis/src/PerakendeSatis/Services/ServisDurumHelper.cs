/*
 * Maps free-text service status strings onto a fixed set of canonical status constants and answers
 * questions about them. NormalizeStatus is the single entry point, and every predicate and
 * GetCompletionStatus runs its input through it first. As a result, aliases and differences in
 * case or surrounding whitespace all count as the same status. Unrecognised text passes through
 * trimmed but otherwise unchanged, so callers can still receive values outside the constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PerakendeSatis.Services;

public static class ServisDurumHelper
{
    public const string Beklemede = "Beklemede";
    public const string OnayBekleniyor = "Onay Bekleniyor";
    public const string Onarimda = "Onarimda";
    public const string ParcaBekleniyor = "Parca Bekleniyor";
    public const string IadeEdilecek = "Iade Edilecek";
    public const string Hazir = "Hazir";
    public const string TeslimEdildi = "Teslim Edildi";
    public const string IadeEdildi = "Iade Edildi";

    /// <summary>
    /// Statuses a record may be moved out of directly. The two completed statuses, TeslimEdildi and
    /// IadeEdildi, are absent, so CanUpdateDirectly returns false for them.
    /// </summary>
    public static IReadOnlyList<string> GuncellenebilirDurumlar { get; } = new[]
    {
        Beklemede,
        OnayBekleniyor,
        Onarimda,
        ParcaBekleniyor,
        IadeEdilecek,
        Hazir
    };

    /// <summary>
    /// Null, empty or whitespace input becomes Beklemede. Known names match case-insensitively
    /// after trimming and come back in their canonical spelling, so " tamirde " returns "Onarimda".
    /// </summary>
    public static string NormalizeStatus(string? durum)
    {
        if (string.IsNullOrWhiteSpace(durum))
        {
            return Beklemede;
        }

        var temiz = durum.Trim();

        if (string.Equals(temiz, "Tamirde", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(temiz, Onarimda, StringComparison.OrdinalIgnoreCase))
        {
            return Onarimda;
        }

        if (string.Equals(temiz, OnayBekleniyor, StringComparison.OrdinalIgnoreCase))
        {
            return OnayBekleniyor;
        }

        // Several alternative spellings of the ready status are folded into the single constant
        // Hazir.
        if (string.Equals(temiz, Hazir, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(temiz, "Hazır", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(temiz, "HazÄ±r", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(temiz, "HazÃ„Â±r", StringComparison.OrdinalIgnoreCase))
        {
            return Hazir;
        }

        // The combined label "Iade Edilecek Parca Bekleniyor" maps to ParcaBekleniyor, not to
        // IadeEdilecek.
        if (string.Equals(temiz, "Iade Edilecek Parca Bekleniyor", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(temiz, ParcaBekleniyor, StringComparison.OrdinalIgnoreCase))
        {
            return ParcaBekleniyor;
        }

        if (string.Equals(temiz, IadeEdilecek, StringComparison.OrdinalIgnoreCase))
        {
            return IadeEdilecek;
        }

        if (string.Equals(temiz, TeslimEdildi, StringComparison.OrdinalIgnoreCase))
        {
            return TeslimEdildi;
        }

        if (string.Equals(temiz, IadeEdildi, StringComparison.OrdinalIgnoreCase))
        {
            return IadeEdildi;
        }

        if (string.Equals(temiz, Beklemede, StringComparison.OrdinalIgnoreCase))
        {
            return Beklemede;
        }

        // Any other text is returned as trimmed, without case changes, so it matches none of the
        // constants.
        return temiz;
    }

    public static bool IsCompletedStatus(string? durum)
    {
        var normalized = NormalizeStatus(durum);
        return string.Equals(normalized, TeslimEdildi, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, IadeEdildi, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsReturnProcessStatus(string? durum)
    {
        var normalized = NormalizeStatus(durum);
        return string.Equals(normalized, IadeEdilecek, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, ParcaBekleniyor, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A record in the return process (IadeEdilecek or ParcaBekleniyor) finishes as IadeEdildi.
    /// Everything else, including null, finishes as TeslimEdildi.
    /// </summary>
    public static string GetCompletionStatus(string? currentStatus)
    {
        return IsReturnProcessStatus(currentStatus) ? IadeEdildi : TeslimEdildi;
    }

    /// <summary>
    /// Null normalizes to Beklemede and therefore counts as updatable; unrecognised text does not.
    /// </summary>
    public static bool CanUpdateDirectly(string? durum)
    {
        var normalized = NormalizeStatus(durum);
        return GuncellenebilirDurumlar.Any(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase));
    }
}
