/*
 * Immutable outcome of a license check, holding either an error text or the upgrade expiry and
 * seat count; the three static instances are shared and reused rather than built per call.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
{
    public string? ErrorMessage { get; } = errorMessage;
    public DateTime? FreeUpgradeExpirationDate { get; } = freeUpgradeExpirationDate;
    public int? Quantity { get; } = quantity;

    public static LicenseCheckResult Null = new(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
    public static LicenseCheckResult Expired = new("Expired", null, null);
}
