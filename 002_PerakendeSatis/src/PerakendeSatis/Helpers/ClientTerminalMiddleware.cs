using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;

namespace PerakendeSatis.Helpers;

/// <summary>
/// Recognises an approved LAN terminal by its request code and terminal code (the machine name it asked with), gives the
/// request the approved role and holds it to that role's routes. The codes come as the relay forwards them.
/// </summary>
public static class ClientTerminalMiddleware
{
    private const string TerminalCodeCookieName = "PerakendeTerminalCode";
    private const string RequestCodeCookieName = "PerakendeRequestCode";

    public static async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var terminalCode = Resolve(context.Request, ClientTerminalAccessHelper.TerminalCodeHeader, "__terminalCode", TerminalCodeCookieName);
        var requestCode = Resolve(context.Request, ClientTerminalAccessHelper.RequestCodeHeader, "__requestCode", RequestCodeCookieName);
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
        context.Response.Cookies.Append(TerminalCodeCookieName, terminalCode!, cookieOptions);
        context.Response.Cookies.Append(RequestCodeCookieName, requestCode!, cookieOptions);

        if (context.Request.Path == "/")
            context.Response.Redirect(ClientTerminalAccessHelper.GetLandingPath(role));
        else if (!ClientTerminalAccessHelper.IsAllowedRoute(context, role))
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
        else
            await next(context);
    }

    private static string? Resolve(HttpRequest request, string headerName, string queryName, string cookieName)
    {
        var value = request.Headers.TryGetValue(headerName, out var header) && !string.IsNullOrWhiteSpace(header.ToString()) ? header.ToString()
            : request.Query.TryGetValue(queryName, out var query) && !string.IsNullOrWhiteSpace(query.ToString()) ? query.ToString()
            : request.Cookies[cookieName];
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
