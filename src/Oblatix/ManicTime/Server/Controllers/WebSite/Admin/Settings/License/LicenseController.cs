/*
 * Admin API under ui-api/license that reads the stored license, checks a name and key, and saves a
 * new one. Each action first tests the caller's EditSettings right: Get and Check answer an
 * unauthorized caller with an empty result, while Post asserts the right. Check only parses the
 * input through the client settings provider and stores nothing, so it can run before Post passes
 * the chosen key to the settings updater.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ClientSettingsProvider _licenseDataProvider;
    private readonly LicenseStatusProvider _licenseReader;
    private readonly LicenseSettingsUpdater _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// Services are resolved from the provider when the controller is built; GetRequiredService
    /// throws if one is not registered, so the controller cannot be created unless all three exist.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ClientSettingsProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) == false)
            return null;

        var license = _licenseReader.GetStatus();
        if (license == null)
            return null;

        // A trial reports only the type and seat count, and the name, key and date fields stay
        // null.
        if (license.Key.Type == LicenseType.Trial)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Terms.MaxUsers,
            };
        }

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Key.Name,
            LicenseKey = license.Key.Code,
            FreeUpgradeExpirationDate = license.Terms.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Terms.MaxUsers,
            LicenseKeyHash = license.Terms.Edition,
        };
    }

    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) == false)
            return LicenseCheckResult.Null;

        // The null-conditional trim passes missing query values to the parser as null, while " ABC
        // " becomes "ABC".
        var nameTrimmed = licenseName?.Trim();
        var keyTrimmed = licenseKey?.Trim();
        var licenseKeyData = _licenseDataProvider.ParseLicenseKey(nameTrimmed, keyTrimmed);
        // A pair that cannot be parsed returns the shared InvalidLicenseKey result instead of
        // throwing.
        if (licenseKeyData == null)
            return LicenseCheckResult.InvalidLicenseKey;

        return licenseKeyData.IsActive
            ? LicenseCheckResult.Expired
            : new LicenseCheckResult(errorMessage: null, licenseKeyData.ExpiryDate?.ToDateTime(TimeOnly.MinValue), licenseKeyData.MaxUsers);
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseKey result;
        // "trial" stores LicenseKey.Empty instead of a built key, and any other type, including
        // null, returns without writing anything.
        switch (viewModel.LicenseType)
        {
            case "license":
                result = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                result = LicenseKey.Empty;
                break;
            default:
                return;
        }

        await _licenseWriter.UpdateLicenseAsync(result, cancellationToken).ConfigureAwait(false);
    }
}
