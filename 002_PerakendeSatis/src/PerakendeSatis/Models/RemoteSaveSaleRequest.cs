/*
 * Record holding OdemeTipi, a mutable Kalemler list, and a QuoteId that defaults to null.
 */
using System.Collections.Generic;

namespace PerakendeSatis.Models;

public sealed record RemoteSaveSaleRequest(
    string OdemeTipi,
    List<RemoteSaleLineRequest> Kalemler,
    string? QuoteId = null);
