using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Controllers;
using PerakendeSatis.Data;

namespace PerakendeSatis.Helpers;

/// <summary>
/// Recognises an approved LAN terminal by its request code and terminal code (the machine name it asked with), gives the
/// request the approved role and holds it to that role's routes. The codes come as the relay forwards them.
/// </summary>
public static class ClientTerminalMiddleware
{
    public static async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var terminalCode = RelayController.ResolveTerminalAccessValue(context.Request, ClientTerminalAccessHelper.TerminalCodeHeader, RelayController.TerminalCodeQueryName, RelayController.TerminalCodeCookieName)?.Trim();
        var requestCode = RelayController.ResolveTerminalAccessValue(context.Request, ClientTerminalAccessHelper.RequestCodeHeader, RelayController.RequestCodeQueryName, RelayController.RequestCodeCookieName)?.Trim();
        var role = terminalCode is null || requestCode is null
            ? null
            : await context.RequestServices.GetRequiredService<AppDbContext>().BekleyenClientTalepleri.AsNoTracking()
                .Where(x => x.RequestCode == requestCode && x.MachineName == terminalCode && x.Status == "Onaylandi")
                .Select(x => x.ApprovedRole)
                .FirstOrDefaultAsync(context.RequestAborted);
        if (role is null)
        {
            await next(context);
            return;
        }

        context.Items[ClientTerminalAccessHelper.TerminalRoleItemKey] = role;
        // A terminal's page carries the codes only on its start address; the cookies keep them on its next navigations.
        var cookieOptions = new CookieOptions { HttpOnly = true, IsEssential = true, SameSite = SameSiteMode.Lax, MaxAge = TimeSpan.FromHours(12) };
        context.Response.Cookies.Append(RelayController.TerminalCodeCookieName, terminalCode!, cookieOptions);
        context.Response.Cookies.Append(RelayController.RequestCodeCookieName, requestCode!, cookieOptions);

        if (context.Request.Path == "/")
            context.Response.Redirect(ClientTerminalAccessHelper.GetLandingPath(role));
        else if (!ClientTerminalAccessHelper.IsAllowedRoute(context, role))
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
        else
            await next(context);
    }
}
