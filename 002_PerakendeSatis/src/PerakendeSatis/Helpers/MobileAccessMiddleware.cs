using Microsoft.AspNetCore.Http;
using PerakendeSatis.Services;

namespace PerakendeSatis.Helpers;

/// <summary>
/// Guards api/mobile and api/remote: every action but pair and ping needs a paired device's access token, sent as the
/// cookie PerakendeMobileToken (the relay forwards the Cookie header, not Authorization). A rule these APIs refuse with
/// InvalidOperationException answers 400 {message}.
/// </summary>
public static class MobileAccessMiddleware
{
    public const string TokenCookieName = "PerakendeMobileToken";

    public static async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var path = context.Request.Path;
        if (!path.StartsWithSegments("/api/mobile", out var action) && !path.StartsWithSegments("/api/remote", out action))
        {
            await next(context);
            return;
        }

        if (action != "/pair" && action != "/ping")
        {
            var access = context.RequestServices.GetRequiredService<MobileAccessService>().ValidateAccessToken(context.Request.Cookies[TokenCookieName]);
            if (!access.IsValid)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { message = access.Message });
                return;
            }
        }

        try
        {
            await next(context);
        }
        catch (InvalidOperationException ex) when (!context.Response.HasStarted)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new { message = ex.Message });
        }
    }
}
