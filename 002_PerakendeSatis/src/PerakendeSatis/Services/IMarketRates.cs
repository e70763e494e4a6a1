namespace PerakendeSatis.Services;

/// <summary>Live market rates and the USD offers sales are priced at; implemented by HaremMarketService.</summary>
public interface IMarketRates
{
    MarketSnapshot GetSnapshot();
    MarketQuote RequireUsd(string quoteId);
}
