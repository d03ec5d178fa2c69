/*
 * Serves the admin setup page under ui-api/setup, where an authorized user reads, builds and
 * validates the client deployment settings. Each action first asserts the CreateSetup operation on
 * the current token. Get returns the stored deployment content after normalizing it. Post builds a
 * fresh DeploymentFileDto from the form, stores it in the global settings and returns it as a
 * downloadable JSON file. CheckUser reports whether a client username is usable under the
 * configured authentication type, and like Post it falls back to the stored server password when
 * the client did not send a new one.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

using ClientSettings.Dto;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Runtime.Versioning;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings           _globalAppSettings;
    private readonly IUserDatabase               _userDatabase;
    private readonly ILogger<SetupController>    _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor,
                           GlobalAppSettings           globalAppSettings,
                           IUserDatabase               userDatabase,
                           ILogger<SetupController>    logger)
    {
        _authorizationTokenAccessor   = authorizationTokenAccessor;
        _globalAppSettings            = globalAppSettings;
        _userDatabase                 = userDatabase;
        _logger                       = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var settings = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        DeploymentFileHelper.Normalize(settings, true);

        return settings;
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public async Task<object> Post([FromForm] SetupPostViewModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var data = new DeploymentFileDto();

        // The data folder is taken only when the option is "custom" and a folder was entered;
        // otherwise data.Paths is never assigned.
        if (model.DataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(model.DataFolder))
            {
                data.Paths = new ClientSettingsPathsDto
                {
                    DataDir = model.DataFolder
                };
            }
        }

        // The null-conditional Trim makes a null, empty or all-whitespace URL skip the whole
        // server section, so data.Server stays unassigned.
        if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
        {
            var serverModel = new ClientSettingsServerDto();
            serverModel.Url = model.ServerUrl.Trim();

            // With ManicTime authentication no password is written; instead the access token of
            // the matching user record is embedded, looked up by the lowercased username.
            if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
            {
                if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                {
                    serverModel.Username = model.ClientUsername.Trim();

                    var serverUsers = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", model.ClientUsername.ToLower()),
                        CancellationToken.None);

                    // Only a record whose LockSecret is null counts: none leaves AccessToken null,
                    // and more than one makes SingleOrDefault throw.
                    var serverUser = serverUsers.SingleOrDefault(a => a.LockSecret == null);

                    serverModel.AccessToken = serverUser != null ? serverUser.Token : null;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                {
                    serverModel.Username = model.ClientUsername!.Trim();

                    if (!string.IsNullOrEmpty(serverModel.Username))
                    {
                        // A password the client chose to update is stored exactly as sent, without
                        // trimming.
                        if (model.UpdateClientPassword)
                        {
                            serverModel.Password = model.ClientPassword;
                        }
                        else
                        {
                            // Password is probably masked and could not be changed by client
                            // Use old password, we need this to verify the entered user credentials
                            var currentDeploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                            DeploymentFileHelper.Normalize(currentDeploymentContent, false);

                            serverModel.Password = currentDeploymentContent?.Server?.Password;
                        }
                    }
                    else
                    {
                        serverModel.Password = null;
                    }
                }
            }

            data.Server = serverModel;
        }

        DeploymentFileHelper.AssertSet(data);

        // Set before both the save and the serialization, so the stored settings and the
        // downloaded file carry the same value.
        data._override = "forbid";

        // Nothing is persisted until CommitAsync runs inside the updater's using scope.
        using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetDeploymentContent(data);
            await updater.CommitAsync();
        }

        string fileName = "ManicTimeTrackerSettings.json";
        // Camel-case names and ignored nulls mean unset members, such as a Password never
        // assigned, are left out of the file.
        var settingsJson = Json(data, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        });

        // The attachment disposition makes the browser save the JSON under this file name rather
        // than display it.
        Response.Headers.Append("Content-Disposition", "attachment; filename=" + fileName);
        Response.ContentType = MediaTypes.ApplicationJson;

        return settingsJson;
    }

    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            // A null or empty username is rejected before any lookup.
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

            if (globalAppSettingsSnapshot.AuthenticationType() == "ManicTime")
            {
                var serverUsers = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                    cancellationToken);

                // Three outcomes follow: no records gives Invalid, records that all have a
                // LockSecret give New, and exactly one unlocked record gives Valid.
                if (serverUsers.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                var serverUser = serverUsers.SingleOrDefault(a => a.LockSecret == null);

                return serverUser != null ? ClientValidStatus.Valid : ClientValidStatus.New;
            }

            // Windows credentials must have the form "COMPUTER\login"; "OFFICE\login" splits into
            // two parts, while "login" or "a\b\c" is Invalid.
            var usernameParts = clientUsername.Split('\\');
            if (usernameParts.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            // A masked password cannot be checked, so the password already stored in the
            // deployment content is validated instead.
            if (updateClientPassword == false)
            {
                // Password is probably masked and could not be changed by client
                // Use old password, we need this to verify the entered user credentials
                var currentDeploymentContent = globalAppSettingsSnapshot.GetDeploymentContent();
                DeploymentFileHelper.Normalize(currentDeploymentContent, false);
                clientPassword = currentDeploymentContent?.Server?.Password;
            }

            return CheckWindowsUser(usernameParts[0], usernameParts[1], clientPassword)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            // Any failure, including SingleOrDefault finding several unlocked records, is logged
            // and reported as Invalid rather than surfaced as an error.
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string computer, string login, string password)
    {
        // A computer part equal to this machine's name, compared case-insensitively, checks local
        // accounts; any other value is used as the domain name.
        var contextType = computer.EqualsIgnoringCase(Environment.MachineName)
                              ? ContextType.Machine
                              : ContextType.Domain;

        try
        {
            // The context is disposed after validation, and failures such as an unreachable domain
            // are logged and returned as false.
            using var context = new PrincipalContext(contextType, computer);
            return context.ValidateCredentials(login, password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", login);
            return false;
        }
    }
}
