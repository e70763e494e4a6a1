/*
 * Exposes the retail operations over HTTP as a JSON API under the api/remote prefix. Almost every
 * action passes its route values, query values and request body directly to RetailOperationFacade.
 * It then returns the facade's result, or a fixed confirmation message, in a 200 response. Pairing
 * is the exception: it goes to MobileAccessService, and that call's result chooses between a 401
 * and a 200 carrying an access token. No action catches exceptions, so a failure inside a service
 * reaches the ASP.NET Core pipeline unchanged. Each async action's cancellation token is bound to
 * the request-aborted token and handed on.
 */
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers;

/// <summary>
/// ApiController makes invalid model state return 400 before an action runs. It also infers binding
/// sources and requires attribute routing, which the Route prefix below provides.
/// </summary>
[ApiController]
[Route("api/remote")]
public sealed class RemoteApiController : ControllerBase
{
    /// <summary>
    /// Receives nearly all calls. The controller adds no logic of its own except the Servis mapping
    /// in SaveServiceAsync.
    /// </summary>
    private readonly RetailOperationFacade _operations;
    /// <summary>
    /// Used only by PairDevice; no other action consults it.
    /// </summary>
    private readonly MobileAccessService _mobileAccessService;

    /// <summary>
    /// Both services come from dependency injection. MVC creates controllers per request by
    /// default, so these references live for a single request.
    /// </summary>
    public RemoteApiController(RetailOperationFacade operations, MobileAccessService mobileAccessService)
    {
        _operations = operations;
        _mobileAccessService = mobileAccessService;
    }

    /// <summary>
    /// Pairing is the one action whose status code depends on a service result rather than always
    /// being 200.
    /// </summary>
    [HttpPost("pair")]
    public IActionResult PairDevice([FromBody] RemotePairDeviceRequest request)
    {
        // All four request values are passed as received, without null or empty checks here.
        // Validating them is left to PairDevice.
        var result = _mobileAccessService.PairDevice(
            request.PairingCode,
            request.DeviceFingerprint,
            request.DeviceName,
            request.AppId);

        // A failed pairing becomes a 401 carrying only the service's message. The access token is
        // never included on this path.
        if (!result.IsSuccess)
        {
            return Unauthorized(new { message = result.Message });
        }

        // On success the body has two properties: the service message and the access token.
        return Ok(new { message = result.Message, accessToken = result.AccessToken });
    }

    [HttpGet("ping")]
    public IActionResult Ping()
    {
        // This touches no service, so it only shows that the app is reachable. DateTime.Now is the
        // server's local time, not UTC.
        return Ok(new { message = "Remote API erisilebilir.", time = DateTime.Now });
    }

    [HttpGet("dashboard")]
    public async Task<IActionResult> GetDashboardAsync(CancellationToken cancellationToken)
    {
        var dashboard = await _operations.GetDashboardAsync($"Remote: {Request.Scheme}://{Request.Host}", cancellationToken);
        return Ok(dashboard);
    }

    [HttpGet("reports")]
    public async Task<IActionResult> GetReportsAsync(CancellationToken cancellationToken)
    {
        var report = await _operations.GetReportsAsync(cancellationToken);
        return Ok(report);
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettingsAsync(CancellationToken cancellationToken)
    {
        var settings = await _operations.GetSettingsAsync(cancellationToken);
        return Ok(settings);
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
        // A missing search query string binds as null and is forwarded unchanged.
        var products = await _operations.GetProductsAsync(search, cancellationToken);
        return Ok(products);
    }

    [HttpGet("products/for-sale")]
    public async Task<IActionResult> GetProductsForSaleAsync(CancellationToken cancellationToken)
    {
        var products = await _operations.GetProductsForSaleAsync(cancellationToken);
        return Ok(products);
    }

    [HttpPost("products")]
    public async Task<IActionResult> SaveProductAsync([FromBody] RemoteSaveProductRequest request, CancellationToken cancellationToken)
    {
        // Returns whatever the facade gives back for the saved product, instead of a fixed
        // message.
        var product = await _operations.SaveProductAsync(request, cancellationToken);
        return Ok(product);
    }

    /// <summary>
    /// The int constraint means a non-numeric id fails to match the route and produces 404, so the
    /// action is not called.
    /// </summary>
    [HttpDelete("products/{productId:int}")]
    public async Task<IActionResult> DeleteProductAsync(int productId, CancellationToken cancellationToken)
    {
        await _operations.DeleteProductAsync(productId, cancellationToken);
        return Ok(new { message = "Urun silme/pasife alma islemi tamamlandi." });
    }

    [HttpGet("products/{productId:int}/stock-entries")]
    public async Task<IActionResult> GetStockEntriesAsync(int productId, CancellationToken cancellationToken)
    {
        var entries = await _operations.GetStockEntriesAsync(productId, cancellationToken);
        return Ok(entries);
    }

    [HttpPost("products/{productId:int}/stock-entries")]
    public async Task<IActionResult> AddStockEntryAsync(
        int productId,
        [FromBody] RemoteAddStockEntryRequest request,
        CancellationToken cancellationToken)
    {
        // The product id comes from the route, not the body, so the URL decides which product the
        // entry applies to.
        await _operations.AddStockEntryAsync(productId, request, cancellationToken);
        return Ok(new { message = "Stok girisi kaydedildi." });
    }

    /// <summary>
    /// When the take query value is absent it defaults to 30. Any supplied integer, including zero
    /// or a negative number, is forwarded unchanged.
    /// </summary>
    [HttpGet("sales")]
    public async Task<IActionResult> GetSalesAsync([FromQuery] int take = 30, CancellationToken cancellationToken = default)
    {
        var sales = await _operations.GetSalesAsync(take, cancellationToken);
        return Ok(sales);
    }

    [HttpPost("sales")]
    public async Task<IActionResult> SaveSaleAsync([FromBody] RemoteSaveSaleRequest request, CancellationToken cancellationToken)
    {
        await _operations.SaveSaleAsync(request, cancellationToken);
        return Ok(new { message = "Satis kaydedildi." });
    }

    /// <summary>
    /// Cancellation uses POST on a sub-resource, not DELETE, because the sale is changed rather
    /// than removed through this route.
    /// </summary>
    [HttpPost("sales/{saleId:int}/cancel")]
    public async Task<IActionResult> CancelSaleAsync(int saleId, CancellationToken cancellationToken)
    {
        await _operations.CancelSaleAsync(saleId, cancellationToken);
        return Ok(new { message = "Satis iptal edildi." });
    }

    [HttpGet("device-sales/products")]
    public async Task<IActionResult> GetDeviceProductsForSaleAsync(CancellationToken cancellationToken)
    {
        var products = await _operations.GetDeviceProductsForSaleAsync(cancellationToken);
        return Ok(products);
    }

    [HttpPost("device-sales/products")]
    public async Task<IActionResult> SaveDeviceProductAsync([FromBody] RemoteDeviceProductCreateRequest request, CancellationToken cancellationToken)
    {
        await _operations.SaveDeviceProductAsync(request, cancellationToken);
        return Ok(new { message = "Cihaz basariyla eklendi." });
    }

    [HttpPost("device-sales/products/{cihazUrunId:int}/stocks")]
    public async Task<IActionResult> AddDeviceStockAsync(
        int cihazUrunId,
        [FromBody] RemoteDeviceStockCreateRequest request,
        CancellationToken cancellationToken)
    {
        // The route's cihazUrunId selects the device product; the request body supplies only the
        // stock data.
        await _operations.AddDeviceStockAsync(cihazUrunId, request, cancellationToken);
        return Ok(new { message = "Cihaz stogu eklendi." });
    }

    [HttpGet("device-sales/products/{cihazUrunId:int}/stocks")]
    public async Task<IActionResult> GetDeviceStocksForSaleAsync(int cihazUrunId, CancellationToken cancellationToken)
    {
        var stocks = await _operations.GetDeviceStocksForSaleAsync(cihazUrunId, cancellationToken);
        return Ok(stocks);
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
        var services = await _operations.GetServicesAsync(cancellationToken);
        return Ok(services);
    }

    /// <summary>
    /// This is the only action that builds a domain model itself instead of forwarding the request
    /// type.
    /// </summary>
    [HttpPost("services")]
    public async Task<IActionResult> SaveServiceAsync([FromBody] RemoteSaveServiceRequest request, CancellationToken cancellationToken)
    {
        // The mapping turns every nullable text field into an empty string, so the facade never
        // receives null text. A missing Id becomes 0. CariId, Ucret and CihazSifre are copied as
        // given.
        var model = new Servis
        {
            Id = request.Id ?? 0,
            CariId = request.CariId,
            MusteriAd = request.MusteriAd ?? string.Empty,
            Telefon = request.Telefon ?? string.Empty,
            Marka = request.Marka ?? string.Empty,
            Model = request.Model ?? string.Empty,
            IMEI = request.IMEI ?? string.Empty,
            Ariza = request.Ariza ?? string.Empty,
            Durum = request.Durum ?? string.Empty,
            Ucret = request.Ucret,
            CihazSifre = request.CihazSifre
        };

        // Returns the saved Servis from the facade, not a message.
        var saved = await _operations.SaveServiceAsync(model, cancellationToken);
        return Ok(saved);
    }

    [HttpPost("services/{serviceId:int}/operations")]
    public async Task<IActionResult> AddServiceOperationAsync(
        int serviceId,
        [FromBody] RemoteAddServiceOperationRequest request,
        CancellationToken cancellationToken)
    {
        await _operations.AddServiceOperationAsync(serviceId, request, cancellationToken);
        return Ok(new { message = "Servis islemi eklendi." });
    }

    [HttpPost("services/{serviceId:int}/status")]
    public async Task<IActionResult> UpdateServiceStatusAsync(
        int serviceId,
        [FromBody] RemoteUpdateServiceStatusRequest request,
        CancellationToken cancellationToken)
    {
        // The service id comes from the route and the new status from the request body.
        await _operations.UpdateServiceStatusAsync(serviceId, request, cancellationToken);
        return Ok(new { message = "Servis durumu guncellendi." });
    }

    [HttpPost("services/{serviceId:int}/deliver")]
    public async Task<IActionResult> DeliverServiceAsync(
        int serviceId,
        [FromBody] RemoteDeliverServiceRequest request,
        CancellationToken cancellationToken)
    {
        // Delivery has its own request type, separate from the status update, and is passed to a
        // separate facade method.
        await _operations.DeliverServiceAsync(serviceId, request, cancellationToken);
        return Ok(new { message = "Servis teslim edildi." });
    }

    [HttpDelete("services/{serviceId:int}")]
    public async Task<IActionResult> DeleteServiceAsync(int serviceId, CancellationToken cancellationToken)
    {
        await _operations.DeleteServiceAsync(serviceId, cancellationToken);
        return Ok(new { message = "Servis kaydi silindi." });
    }

    [HttpGet("cariler")]
    public async Task<IActionResult> GetCariAccountsAsync([FromQuery] string? search, CancellationToken cancellationToken)
    {
        var cariler = await _operations.GetCariAccountsAsync(search, cancellationToken);
        return Ok(cariler);
    }

    [HttpPost("cariler")]
    public async Task<IActionResult> CreateCariAsync([FromBody] RemoteCariCreateRequest request, CancellationToken cancellationToken)
    {
        // Creation returns only a confirmation message, so the response body does not include the
        // new cari.
        await _operations.CreateCariAsync(request, cancellationToken);
        return Ok(new { message = "Cari olusturuldu." });
    }

    [HttpGet("cariler/{cariId:int}")]
    public async Task<IActionResult> GetCariDetailAsync(int cariId, CancellationToken cancellationToken)
    {
        var detail = await _operations.GetCariDetailAsync(cariId, cancellationToken);
        return Ok(detail);
    }

    /// <summary>
    /// This endpoint and odeme-al take the same request type. The effect on the cari is decided
    /// only by which facade method each one calls.
    /// </summary>
    [HttpPost("cariler/{cariId:int}/bakiye-ekle")]
    public async Task<IActionResult> AddCariBalanceAsync(
        int cariId,
        [FromBody] RemoteCariHareketRequest request,
        CancellationToken cancellationToken)
    {
        await _operations.AddCariBalanceAsync(cariId, request, cancellationToken);
        return Ok(new { message = "Bakiye eklendi." });
    }

    [HttpPost("cariler/{cariId:int}/odeme-al")]
    public async Task<IActionResult> AddCariPaymentAsync(
        int cariId,
        [FromBody] RemoteCariHareketRequest request,
        CancellationToken cancellationToken)
    {
        await _operations.AddCariPaymentAsync(cariId, request, cancellationToken);
        return Ok(new { message = "Odeme alindi." });
    }

    [HttpGet("cariler/{cariId:int}/stock-products")]
    public async Task<IActionResult> GetCariStockProductsAsync(int cariId, CancellationToken cancellationToken)
    {
        var products = await _operations.GetCariStockProductsAsync(cariId, cancellationToken);
        return Ok(products);
    }

    /// <summary>
    /// Unlike the other cari actions, this one uses CariStokFisOlusturRequest rather than a Remote
    /// request type. It returns the facade's result as the body.
    /// </summary>
    [HttpPost("cariler/{cariId:int}/stock-fisi")]
    public async Task<IActionResult> CreateCariStockFisAsync(
        int cariId,
        [FromBody] CariStokFisOlusturRequest request,
        CancellationToken cancellationToken)
    {
        var result = await _operations.CreateCariStockFisAsync(cariId, request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("expenses")]
    public async Task<IActionResult> GetExpensesAsync(CancellationToken cancellationToken)
    {
        var expenses = await _operations.GetExpensesAsync(cancellationToken);
        return Ok(expenses);
    }

    [HttpGet("expenses/today-total")]
    public async Task<IActionResult> GetTodayExpenseTotalAsync(CancellationToken cancellationToken)
    {
        var total = await _operations.GetTodayExpenseTotalAsync(cancellationToken);
        // The anonymous object serializes as a single property, for example {"total": 125.5}.
        return Ok(new { total });
    }

    [HttpPost("expenses")]
    public async Task<IActionResult> SaveExpenseAsync(
        [FromBody] RemoteSaveExpenseRequest request,
        CancellationToken cancellationToken)
    {
        // Saving an expense returns only a confirmation message, not the saved record.
        await _operations.SaveExpenseAsync(request, cancellationToken);
        return Ok(new { message = "Gider kaydedildi." });
    }

    [HttpDelete("expenses/{expenseId:int}")]
    public async Task<IActionResult> DeleteExpenseAsync(int expenseId, CancellationToken cancellationToken)
    {
        // The int constraint applies here as well: a non-numeric expense id gives 404 before this
        // line runs.
        await _operations.DeleteExpenseAsync(expenseId, cancellationToken);
        return Ok(new { message = "Gider silindi." });
    }
}
