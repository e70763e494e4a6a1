/*
 * Expense row; the facade stores Tarih as the local time of saving and either adds or hard-deletes
 * these.
 */
using System;

namespace PerakendeSatis.Models;

/// <summary>An expense.</summary>
public class Gider
{
    public int Id { get; set; }
    public string Kategori { get; set; } = string.Empty;
    public string Aciklama { get; set; } = string.Empty;
    public decimal Tutar { get; set; }
    public DateTime Tarih { get; set; }
}
