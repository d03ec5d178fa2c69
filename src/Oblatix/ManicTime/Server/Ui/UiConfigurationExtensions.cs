/*
 * Adds the UI request authentication middleware to the pipeline; it reads route values, so it
 * needs routing to have run first.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Ui
{
	public static class UiConfigurationExtensions
	{
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }
}
