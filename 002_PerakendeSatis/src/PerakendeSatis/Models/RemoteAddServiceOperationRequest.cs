/*
 * Immutable sealed record pairing a Description string with a decimal Fee.
 */
namespace PerakendeSatis.Models;

public sealed record RemoteAddServiceOperationRequest(string Description, decimal Fee);
