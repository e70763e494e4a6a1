/*
 * Acts as an authorization filter that runs antiforgery validation, except on requests that carry
 * the client-terminal role key in HttpContext.Items. Order 1000 runs it after filters with a lower
 * order, so the key must be set before this filter runs. A failed token check ends the request
 * with 400 Bad Request.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace PerakendeSatis.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class ValidateAntiForgeryTokenUnlessClientTerminalAttribute : Attribute, IAsyncAuthorizationFilter, IOrderedFilter
    {
        public int Order => 1000;

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // Only the presence of the key matters; its value is not read.
            if (context.HttpContext.Items.ContainsKey(PerakendeSatis.Helpers.ClientTerminalAccessHelper.TerminalRoleItemKey))
            {
                return;
            }

            var antiforgery = context.HttpContext.RequestServices.GetRequiredService<IAntiforgery>();

            try
            {
                await antiforgery.ValidateRequestAsync(context.HttpContext);
            }
            catch (AntiforgeryValidationException)
            {
                context.Result = new BadRequestResult();
            }
        }
    }
}
