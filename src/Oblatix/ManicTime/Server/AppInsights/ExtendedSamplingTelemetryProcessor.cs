/*
 * A telemetry processor that exempts chosen items from sampling by setting their sampling
 * percentage to 100, then always hands each item to the next processor. An item is exempt when it
 * is a trace at or above a minimum severity, or when its CategoryName property starts with one of
 * the listed categories.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[] _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        this._next = next ?? throw new ArgumentNullException("next");
        this._excludedCategories = excludedCategories;
        this._excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        var sup = telemetry as ISupportSampling;
        if (sup != null)
        {
            // Items that do not support sampling skip both checks and pass through unchanged.
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                sup.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel.HasValue)
        {
            if (telemetry is TraceTelemetry trace)
            {
                // With a minimum of Warning, an Error trace is exempt and an Information trace is
                // not; a trace with no severity compares false.
                return trace.SeverityLevel >= _excludedMinSeverityLevel;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        if (_excludedCategories?.Any() == true)
        {
            var telemetryProperties = telemetry as ISupportProperties;
            if (telemetryProperties != null)
            {
                var hasCategory = telemetryProperties.Properties.TryGetValue("CategoryName", out var categoryName);
                if (hasCategory && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // This is a prefix match that ignores case, so the entry
                    // Microsoft.EntityFrameworkCore exempts
                    // microsoft.entityframeworkcore.Database.Command.
                    return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        return false;
    }
}
