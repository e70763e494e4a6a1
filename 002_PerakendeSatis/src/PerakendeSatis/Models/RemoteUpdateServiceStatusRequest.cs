/*
 * Record carrying a single NewStatus string, which is declared non-nullable.
 */
namespace PerakendeSatis.Models;

public sealed record RemoteUpdateServiceStatusRequest(string NewStatus);
