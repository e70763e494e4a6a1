/*
 * One sale line: a ProductId, an integer Quantity and a decimal UnitPrice.
 */
namespace PerakendeSatis.Models;

public sealed record RemoteSaleLineRequest(
    int ProductId,
    int Quantity,
    decimal UnitPrice);
