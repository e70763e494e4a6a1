/*
 * Decides where a client terminal lands and which routes it may reach, based on its role string.
 * The header names and the Items key are public constants, so other code can use the same names.
 * IsAllowedRoute reads controller and action from route data, so routing must already have run.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PerakendeSatis.Helpers
{
    public static class ClientTerminalAccessHelper
    {
        public const string TerminalCodeHeader = "X-Terminal-Code";
        public const string RequestCodeHeader = "X-Request-Code";
        public const string TerminalRoleItemKey = "ClientTerminalRole";

        /// <summary>
        /// The role is matched ignoring case; any other role, including null, lands on /CihazUrun.
        /// </summary>
        public static string GetLandingPath(string role)
        {
            return string.Equals(role, "Servis", StringComparison.OrdinalIgnoreCase)
                ? "/Servis"
                : "/CihazUrun";
        }

        public static bool IsAllowedRoute(HttpContext context, string role)
        {
            // A missing or blank role means no restriction, so every route is allowed.
            if (string.IsNullOrWhiteSpace(role))
            {
                return true;
            }

            var path = context.Request.Path;

            // StartsWithSegments matches whole segments ignoring case, so /api/x and /CSS pass but
            // /apix does not.
            if (path.StartsWithSegments("/api") ||
                path.StartsWithSegments("/css") ||
                path.StartsWithSegments("/js") ||
                path.StartsWithSegments("/lib") ||
                path.StartsWithSegments("/favicon") ||
                path.StartsWithSegments("/Home/Error") ||
                path.StartsWithSegments("/Home/Privacy"))
            {
                return true;
            }

            var pathValue = path.Value ?? string.Empty;
            // Static-file extensions pass under any path that no controller action takes: such
            // requests carry no controller or action.
            if (context.GetRouteData().Values["controller"] is null && (
                pathValue.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".map", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".woff", StringComparison.OrdinalIgnoreCase) ||
                pathValue.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            var routeData = context.GetRouteData();
            var controller = routeData.Values["controller"]?.ToString() ?? string.Empty;
            var action = routeData.Values["action"]?.ToString() ?? string.Empty;

            // The Servis role may use only the Servis controller, with any of its actions.
            if (string.Equals(role, "Servis", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(controller, "Servis", StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(role, "Satis", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(controller, "Satis", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The Satis role gets the whole Satis controller plus four CihazUrun actions;
                // action names must match exactly, case included, so Detay passes but detay does
                // not.
                if (string.Equals(controller, "CihazUrun", StringComparison.OrdinalIgnoreCase))
                {
                    return action == "Index" ||
                           action == "Detay" ||
                           action == "SatisYap" ||
                           action == "SatisIptal";
                }

                return false;
            }

            // Any role other than Servis or Satis reaches only the shared paths allowed above.
            return false;
        }
    }
}
