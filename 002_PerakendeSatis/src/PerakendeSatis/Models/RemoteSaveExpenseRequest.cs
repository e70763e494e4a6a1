namespace PerakendeSatis.Models;

/// <summary>An expense; blank Description and Category become "-" and "Genel".</summary>
public sealed record RemoteSaveExpenseRequest(string? Description, string? Category, decimal Amount);
