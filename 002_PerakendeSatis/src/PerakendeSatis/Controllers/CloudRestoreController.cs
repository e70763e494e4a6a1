/*
 * Serves the local restore screen. OnActionExecuting filters every request first: it admits only
 * loopback connections that carry neither X-Terminal-Code nor X-Request-Code, and it answers 503
 * while CloudRestoreRuntime.Restoring is set. Status, RequestRestore and Skip hand off to
 * CloudRestoreService, and Status falls back to the state kept in CloudRestoreLocalState when the
 * cloud call fails. Apply runs the restore, then sets exit code 73 and stops the host only after
 * the response has been sent.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers;

public sealed class CloudRestoreController : Controller
{
    private readonly CloudRestoreService restore;
    private readonly CloudRestoreLocalState local;
    private readonly IHostApplicationLifetime lifetime;

    public CloudRestoreController(CloudRestoreService restore, CloudRestoreLocalState local, IHostApplicationLifetime lifetime)
    {
        this.restore = restore;
        this.local = local;
        this.lifetime = lifetime;
    }

    /// <summary>
    /// Runs before every action, and assigning context.Result stops the action from running. A
    /// request with either header is refused even when it comes from loopback.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var remote = context.HttpContext.Connection.RemoteIpAddress;
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote) ||
            Request.Headers.ContainsKey("X-Terminal-Code") || Request.Headers.ContainsKey("X-Request-Code"))
        {
            context.Result = StatusCode(403);
            return;
        }
        // This check comes after the 403 test, so a caller that fails the loopback or header check
        // gets 403, never 503.
        if (CloudRestoreRuntime.Restoring)
            context.Result = StatusCode(503, new { hata = "Geri yukleme tamamlanip program yeniden baslatiliyor." });
    }

    /// <summary>
    /// Shows the view only while local.GateStartup is true and otherwise redirects to the site
    /// root.
    /// </summary>
    public IActionResult Startup() => local.GateStartup ? View() : Redirect("/");

    [HttpGet]
    public async Task<IActionResult> Status(CancellationToken token)
    {
        try { return Json(await restore.StatusAsync(token)); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // On a network failure or timeout, the reply is built from the locally stored waiting
            // flag, status and request id instead of an error, so the screen still has something
            // to show.
            return Json(new RestoreScreenState(false, local.Value.StartupWaiting, local.Value.Status,
                local.Value.RequestId, null, false,
                "Bulut baglantisi kurulamadi. Tekrar deneyebilir veya sifirdan devam edebilirsiniz."));
        }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> RequestRestore(bool startup, CancellationToken token)
    {
        try
        {
            await restore.SubmitAsync(startup, token);
            return Ok(new { ok = true });
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            return BadRequest(new { hata = "Talep gonderilemedi. Bulut baglantisini ve yedek yetkisini kontrol edin." });
        }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult Skip()
    {
        restore.Skip();
        return Ok(new { ok = true });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Apply(CancellationToken token)
    {
        try
        {
            await restore.RestoreAsync(token);
            // OnCompleted fires after the response has been written, so the client receives the ok
            // reply before the host begins shutting down.
            Response.OnCompleted(() =>
            {
                Environment.ExitCode = 73;
                lifetime.StopApplication();
                return Task.CompletedTask;
            });
            return Ok(new { ok = true, yenidenBaslat = true });
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or TaskCanceledException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Reports the LastError recorded in local state when there is one, and the generic
            // message otherwise.
            return BadRequest(new { hata = local.Value.LastError ?? "Geri yukleme tamamlanamadi." });
        }
    }
}
