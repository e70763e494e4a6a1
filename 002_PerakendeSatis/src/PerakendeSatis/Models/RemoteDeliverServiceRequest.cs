/*
 * Record whose only value, PaymentType, is nullable, so it may be left unset.
 */
namespace PerakendeSatis.Models;

public sealed record RemoteDeliverServiceRequest(string? PaymentType);
