/*
 * Installs Application Insights sampling on the default telemetry sink from the bound sampling
 * settings during app startup. When category or severity exclusions are set, an extra processor
 * goes into the chain ahead of sampling, so it can mark items before sampling sees them. The
 * finished chain is built once and the settings are logged.
 */
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(
        this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

        // A null Percentage fails both lifted comparisons, as does a value such as 150, so in
        // those cases nothing is configured.
        if (settings.Percentage >= 0.00 && settings.Percentage <= 100.00)
        {
            var chainBuilder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
            {
                chainBuilder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }
            var types = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
            chainBuilder
                .UseSampling(settings.Percentage!.Value, types)
                .Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
            logger.LogInformation("Sampling enabled: " + settings.ToJson());
        }

        return app;
    }
}
