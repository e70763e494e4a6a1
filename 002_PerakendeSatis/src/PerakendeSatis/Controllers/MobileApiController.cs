/*
 * Exposes the retail operations to a mobile client over HTTP under the api/mobile prefix. Almost
 * every action forwards its route values, query values and JSON body to the shared
 * RetailOperationFacade, awaits it, and returns 200. The result is sent either as it is or wrapped
 * in an anonymous object carrying a message, a new id or a total. Pairing is the exception: it
 * goes to MobileAccessService, whose result chooses between 401 and 200 and hands the access token
 * back. Each request's cancellation token is passed on to every facade call, and exceptions from
 * the facade are not caught here.
 */
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers;

/// <summary>
/// With ApiController, a [FromBody] model that fails binding or validation gets an automatic 400
/// before the action runs. Attribute routing is required, and the Route prefix above supplies it.
/// </summary>
[ApiController]
[Route("api/mobile")]
public sealed class MobileApiController : ControllerBase
{
    /// <summary>
    /// The single gateway for all data reads and writes in this controller, so changes to its
    /// method signatures ripple into nearly every action below.
    /// </summary>
    private readonly RetailOperationFacade _operations;
    /// <summary>
    /// Used only by PairDevice.
    /// </summary>
    private readonly MobileAccessService _mobileAccessService;

    /// <summary>
    /// Both dependencies arrive through dependency injection and are only stored, so construction
    /// does no work of its own.
    /// </summary>
    public MobileApiController(RetailOperationFacade operations, MobileAccessService mobileAccessService)
    {
        _operations = operations;
        _mobileAccessService = mobileAccessService;
    }

    [HttpPost("pair")]
    public IActionResult PairDevice([FromBody] RemotePairDeviceRequest request)
    {
        // The four body fields are passed positionally in this order, and the service alone
        // decides whether pairing succeeds and which message and token come back.
        var result = _mobileAccessService.PairDevice(
            request.PairingCode,
            request.DeviceFingerprint,
            request.DeviceName,
            request.AppId);

        // A failed pairing returns 401 with only the service's message, so no token field appears
        // in the body; a success returns both message and token.
        if (!result.IsSuccess)
            return Unauthorized(new { message = result.Message });

        return Ok(new { message = result.Message, accessToken = result.AccessToken });
    }

    /// <summary>
    /// Answers without touching the facade, so a client can check reachability even if the data
    /// layer is failing. DateTime.Now is the server's local clock, not UTC.
    /// </summary>
    [HttpGet("ping")]
    public IActionResult Ping()
        => Ok(new { message = "Sunucu erişilebilir.", now = DateTime.Now });

    [HttpGet("dashboard")]
    public async Task<IActionResult> GetDashboardAsync(CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetDashboardAsync($"Sunucu: {Request.Scheme}://{Request.Host}", cancellationToken));
    }

    [HttpGet("reports")]
    public async Task<IActionResult> GetReportsAsync(CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetReportsAsync(cancellationToken));
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettingsAsync(CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetSettingsAsync(cancellationToken));
    }

    [HttpPost("settings")]
    public async Task<IActionResult> SaveSettingsAsync([FromBody] Ayar model, CancellationToken cancellationToken)
    {
        await _operations.SaveSettingsAsync(model, cancellationToken);
        return Ok(new { message = "Ayarlar kaydedildi." });
    }

    [HttpGet("products")]
    public async Task<IActionResult> GetProductsAsync([FromQuery] string? search, CancellationToken cancellationToken)
    {
        // An omitted search query binds as null and is forwarded unchanged, so the facade alone
        // decides how null or empty text filters products.
        return Ok(await _operations.GetProductsAsync(search, cancellationToken));
    }

    [HttpGet("products/for-sale")]
    public async Task<IActionResult> GetProductsForSaleAsync(CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetProductsForSaleAsync(cancellationToken));
    }

    [HttpPost("products")]
    public async Task<IActionResult> SaveProductAsync([FromBody] RemoteSaveProductRequest request, CancellationToken cancellationToken)
    {
        return Ok(await _operations.SaveProductAsync(request, cancellationToken));
    }

    /// <summary>
    /// The int route constraint means a non-numeric id does not match this route at all, so ASP.NET
    /// Core answers 404 instead of calling the action.
    /// </summary>
    [HttpDelete("products/{productId:int}")]
    public async Task<IActionResult> DeleteProductAsync(int productId, CancellationToken cancellationToken)
    {
        // Whatever text the facade returns becomes the message, and the status stays 200
        // regardless of that text.
        return Ok(new { message = await _operations.DeleteProductAsync(productId, cancellationToken) });
    }

    [HttpGet("products/{productId:int}/stock-entries")]
    public async Task<IActionResult> GetStockEntriesAsync(int productId, CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetStockEntriesAsync(productId, cancellationToken));
    }

    [HttpPost("products/{productId:int}/stock-entries")]
    public async Task<IActionResult> AddStockEntryAsync(int productId, [FromBody] RemoteAddStockEntryRequest request, CancellationToken cancellationToken)
    {
        // The reply text is fixed, so any failure has to surface as an exception from the facade
        // to reach the client as something other than success.
        await _operations.AddStockEntryAsync(productId, request, cancellationToken);
        return Ok(new { message = "Stok girisi kaydedildi." });
    }

    [HttpGet("sales")]
    public async Task<IActionResult> GetSalesAsync([FromQuery] int take = 30, CancellationToken cancellationToken = default)
    {
        return Ok(await _operations.GetSalesAsync(take, cancellationToken));
    }

    [HttpPost("sales")]
    public async Task<IActionResult> SaveSaleAsync([FromBody] RemoteSaveSaleRequest request, CancellationToken cancellationToken)
    {
        await _operations.SaveSaleAsync(request, cancellationToken);
        return Ok(new { message = "Satis kaydedildi." });
    }

    [HttpPost("sales/{saleId:int}/cancel")]
    public async Task<IActionResult> CancelSaleAsync(int saleId, CancellationToken cancellationToken)
    {
        // Cancellation is a POST to a sub-path, not a DELETE, and the facade's returned text is
        // sent back as the message.
        return Ok(new { message = await _operations.CancelSaleAsync(saleId, cancellationToken) });
    }

    [HttpGet("device-sales/products")]
    public async Task<IActionResult> GetDeviceProductsForSaleAsync(CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetDeviceProductsForSaleAsync(cancellationToken));
    }

    [HttpPost("device-sales/products")]
    public async Task<IActionResult> SaveDeviceProductAsync([FromBody] RemoteDeviceProductCreateRequest request, CancellationToken cancellationToken)
    {
        // The id from the facade is echoed back so the client can address the new record, for
        // example by posting stock to device-sales/products/{id}/stocks.
        var id = await _operations.SaveDeviceProductAsync(request, cancellationToken);
        return Ok(new { message = "Cihaz basariyla eklendi.", id });
    }

    [HttpPost("device-sales/products/{cihazUrunId:int}/stocks")]
    public async Task<IActionResult> AddDeviceStockAsync(
        int cihazUrunId,
        [FromBody] RemoteDeviceStockCreateRequest request,
        CancellationToken cancellationToken)
    {
        // The product id comes from the route and the rest of the stock data from the body; the
        // facade's returned id is echoed like the product id above.
        var id = await _operations.AddDeviceStockAsync(cihazUrunId, request, cancellationToken);
        return Ok(new { message = "Cihaz stogu basariyla eklendi.", id });
    }

    [HttpGet("device-sales/products/{cihazUrunId:int}/stocks")]
    public async Task<IActionResult> GetDeviceStocksForSaleAsync(int cihazUrunId, CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetDeviceStocksForSaleAsync(cihazUrunId, cancellationToken));
    }

    [HttpPost("device-sales")]
    public async Task<IActionResult> SaveDeviceSaleAsync([FromBody] RemoteDeviceSaleRequest request, CancellationToken cancellationToken)
    {
        await _operations.SaveDeviceSaleAsync(request, cancellationToken);
        return Ok(new { message = "Cihaz satisi kaydedildi." });
    }

    [HttpGet("services")]
    public async Task<IActionResult> GetServicesAsync(CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetServicesAsync(cancellationToken));
    }

    [HttpGet("cariler")]
    public async Task<IActionResult> GetCariAccountsAsync([FromQuery] string? search, CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetCariAccountsAsync(search, cancellationToken));
    }

    [HttpPost("cariler")]
    public async Task<IActionResult> CreateCariAsync([FromBody] RemoteCariCreateRequest request, CancellationToken cancellationToken)
    {
        // The new cari id is echoed so the client can open its detail or post movements to it
        // without another lookup.
        var id = await _operations.CreateCariAsync(request, cancellationToken);
        return Ok(new { message = "Cari basariyla eklendi.", id });
    }

    [HttpGet("cariler/{cariId:int}")]
    public async Task<IActionResult> GetCariDetailAsync(int cariId, CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetCariDetailAsync(cariId, cancellationToken));
    }

    [HttpPost("cariler/{cariId:int}/bakiye-ekle")]
    public async Task<IActionResult> AddCariBalanceAsync(int cariId, [FromBody] RemoteCariHareketRequest request, CancellationToken cancellationToken)
    {
        // This action and AddCariPaymentAsync bind the same RemoteCariHareketRequest shape, so
        // they differ only in which facade method receives it.
        await _operations.AddCariBalanceAsync(cariId, request, cancellationToken);
        return Ok(new { message = "Bakiye basariyla eklendi." });
    }

    [HttpPost("cariler/{cariId:int}/odeme-al")]
    public async Task<IActionResult> AddCariPaymentAsync(int cariId, [FromBody] RemoteCariHareketRequest request, CancellationToken cancellationToken)
    {
        await _operations.AddCariPaymentAsync(cariId, request, cancellationToken);
        return Ok(new { message = "Odeme basariyla kaydedildi." });
    }

    [HttpGet("cariler/{cariId:int}/stock-products")]
    public async Task<IActionResult> GetCariStockProductsAsync(int cariId, CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetCariStockProductsAsync(cariId, cancellationToken));
    }

    [HttpPost("cariler/{cariId:int}/stock-fisi")]
    public async Task<IActionResult> CreateCariStockFisAsync(int cariId, [FromBody] CariStokFisOlusturRequest request, CancellationToken cancellationToken)
    {
        // The facade's result is returned directly, so its shape is exactly what the client
        // receives.
        return Ok(await _operations.CreateCariStockFisAsync(cariId, request, cancellationToken));
    }

    [HttpPost("services")]
    public async Task<IActionResult> SaveServiceAsync([FromBody] Servis input, CancellationToken cancellationToken)
    {
        // The Servis model is bound straight from the body, not through a request type, so every
        // settable property it exposes can be supplied by the client.
        return Ok(await _operations.SaveServiceAsync(input, cancellationToken));
    }

    [HttpPost("services/{serviceId:int}/operations")]
    public async Task<IActionResult> AddServiceOperationAsync(
        int serviceId,
        [FromBody] RemoteAddServiceOperationRequest request,
        CancellationToken cancellationToken)
    {
        // The service id comes from the route, and the body carries only the operation details.
        await _operations.AddServiceOperationAsync(serviceId, request, cancellationToken);
        return Ok(new { message = "Servis islemi eklendi." });
    }

    [HttpPost("services/{serviceId:int}/status")]
    public async Task<IActionResult> UpdateServiceStatusAsync(
        int serviceId,
        [FromBody] RemoteUpdateServiceStatusRequest request,
        CancellationToken cancellationToken)
    {
        await _operations.UpdateServiceStatusAsync(serviceId, request, cancellationToken);
        return Ok(new { message = "Servis durumu guncellendi." });
    }

    [HttpPost("services/{serviceId:int}/deliver")]
    public async Task<IActionResult> DeliverServiceAsync(
        int serviceId,
        [FromBody] RemoteDeliverServiceRequest request,
        CancellationToken cancellationToken)
    {
        // Delivery returns the facade's own text as the message, unlike the status and operation
        // actions, which send fixed text.
        return Ok(new { message = await _operations.DeliverServiceAsync(serviceId, request, cancellationToken) });
    }

    [HttpDelete("services/{serviceId:int}")]
    public async Task<IActionResult> DeleteServiceAsync(int serviceId, CancellationToken cancellationToken)
    {
        await _operations.DeleteServiceAsync(serviceId, cancellationToken);
        return Ok(new { message = "Servis kaydi silindi." });
    }

    [HttpGet("expenses")]
    public async Task<IActionResult> GetExpensesAsync(CancellationToken cancellationToken)
    {
        return Ok(await _operations.GetExpensesAsync(cancellationToken));
    }

    [HttpGet("expenses/today-total")]
    public async Task<IActionResult> GetTodayExpenseTotalAsync(CancellationToken cancellationToken)
    {
        // The total is wrapped in an object so the JSON has a named total property instead of a
        // bare number.
        return Ok(new { total = await _operations.GetTodayExpenseTotalAsync(cancellationToken) });
    }

    [HttpPost("expenses")]
    public async Task<IActionResult> SaveExpenseAsync([FromBody] RemoteSaveExpenseRequest request, CancellationToken cancellationToken)
    {
        await _operations.SaveExpenseAsync(request, cancellationToken);
        return Ok(new { message = "Gider kaydedildi." });
    }

    [HttpDelete("expenses/{expenseId:int}")]
    public async Task<IActionResult> DeleteExpenseAsync(int expenseId, CancellationToken cancellationToken)
    {
        await _operations.DeleteExpenseAsync(expenseId, cancellationToken);
        return Ok(new { message = "Gider silindi." });
    }

    /// <summary>
    /// Being static, this method is not treated as an action by ASP.NET Core, so no route reaches
    /// it; other code calls it directly.
    /// </summary>
    public static string GenerateBarcode()
    {
        var rnd = new Random();
        // Random.Next excludes its upper bound, so the suffix runs from 100000000 to 999999998 and
        // is always nine digits. The result is always twelve characters, for example "869" plus
        // "123456789" gives "869123456789".
        return "869" + rnd.Next(100000000, 999999999);
    }
}
