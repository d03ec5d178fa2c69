using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

/// <summary>
/// Bound from options. A Percentage outside 0–100, or none at all, leaves telemetry sampling
/// unconfigured.
/// </summary>
public class AppInsightsSamplingSettings
{
    /// <summary>
    /// How much of traffic we want to capture? Optional, 100% if not set.
    /// </summary>
    public double? Percentage { get; set; }
    /// <summary>
    /// Types that we do not want to be affected by sampling e.g. exceptions. Optional, not specified by default.
    /// </summary>
    public string[] ExcludedTypes { get; set; }

    /// <summary>
    /// Categories that we do not want to be affected by sampling e.g. cache events can be noisy. Optional, not specified by default.
    /// </summary>
    public string[] ExcludedCategories { get; set; }

    /// <summary>
    /// Events that are equal or greater than this severity level will not be affected by sampling. Optional, not specified by default.
    /// </summary>
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
