/*
 * Authenticates calls to the UI request endpoint before the rest of the pipeline runs, but only
 * when the named request type carries a UI request attribute whose access is not None. It reads
 * the route values, resolves the request name to a type through the shared type cache, and runs
 * authentication for the default authorization policy so the user is set up for later stages.
 * Nothing is rejected here: the next delegate runs whether authentication succeeded or not.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui
{
    public class UiRequestAuthenticationMiddleware
    {
        private readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var uiRequestName = GetUiRequestName(context.GetRouteData());
            if (uiRequestName != null)
            {
                await AuthenticateUiRequestAsync(context, uiRequestName);
            }

            await _next(context);
        }
        
        private static string GetUiRequestName(RouteData routeData)
        {
            bool ControllerAndActionMatch()
            {
                return routeData.Values["controller"] as string == "UiRequests" &&
                       routeData.Values["action"] as string == "Post";
            }

            // Gives null unless the route is the UiRequests controller's Post action and has a
            // string requestName value, so calls to any other action skip authentication.
            return ControllerAndActionMatch() && routeData.Values["requestName"] is string requestName ? requestName : null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();

            var requestType = requestTypeCache.GetType(requestName);
            var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
            
            if (uiRequestAttribute != null && uiRequestAttribute.Access != UiRequestAccess.None)
            {
                var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
                var policy = await policyProvider.GetDefaultPolicyAsync();
                var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
                // The authentication result is not inspected; this call only prepares the context
                // for the controller, which makes the access decision.
                await policyEvaluator.AuthenticateAsync(policy, context);
            }
        }
    }
}
