using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
    /// <summary>
    /// All actions live under this route: GET for the current setup, GET checkUser for credential
    /// checks and POST to save a new setup.
    /// </summary>
    [Route("ui-api/setup-obsolete")]
    public class SetupObsoleteController : Controller
    {
        /// <summary>
        /// Supplies the caller's token, which each action checks for the CreateSetup operation.
        /// </summary>
        readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        /// <summary>
        /// Holds the deployment file. This class reads it through GetSnapshot and writes it only
        /// through the global-scope updater.
        /// </summary>
        readonly GlobalAppSettings _globalAppSettings;

        public SetupObsoleteController(IAuthorizationTokenAccessor authorizationTokenAccessor, 
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet()]
        public object Get(System.Threading.CancellationToken cancellationToken)
        {
            // The permission check runs before any stored settings are read.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // Null means no deployment file has been stored yet, and the action then returns null.
            var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
            if (deploymentFile == null)
            {
                return null;
            }
            // Get normalizes with true, while CheckUser and SaveSetupSettingsJsonAsync pass false.
            DeploymentFileHelper.Normalize(deploymentFile, true);
            return JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile);
        }

        [Authorize]
        [HttpGet("checkUser")]
        public bool CheckUser(
            string clientUsername, 
            string clientPassword, 
            bool updateClientPassword)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // Stays false for an empty username, a badly shaped username or any failure.
            var result = false;
            try
            {
                if (!string.IsNullOrEmpty(clientUsername))
                {
                    var user = clientUsername.Split('\\');
                    if (user.Length != 2)
                    {
                        result = false;    
                    }
                    else
                    {
                        // When the admin is not changing the client password, the submitted value
                        // is replaced by the stored one. A stored file with no Server section sets
                        // it to null. With no stored file, the submitted value is kept.
                        if (!updateClientPassword)
                        {
                            var snapshot = _globalAppSettings.GetSnapshot();
                            var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(snapshot);
                            if (deploymentFile != null)
                            {
                                DeploymentFileHelper.Normalize(deploymentFile, false);
                                clientPassword = deploymentFile.Server?.Password;
                            }
                        }
                        // The part before the backslash names the domain to bind to, and the part
                        // after it is the account checked.
                        using (var ctx = new PrincipalContext(ContextType.Domain, user[0]))
                        {
                            result = ctx.ValidateCredentials(user[1], clientPassword);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any error, such as an unreachable domain, is logged and reported as a failed
                // check rather than thrown.
                ApplicationLog.WriteError(e);
                result = false;
            }
            
            return result;
        }

        [Authorize()]
        [HttpPost()]
        public async Task<object> Post(
            string licenseType,
            string licenseName,
            string licenseKey,
            string serverUrl,
            bool publishTagTimeline,
            bool publishTagTimelineLegacy,
            bool publishComputerUsageTimeline,
            bool publishApplicationsTimeline,
            bool publishDocumentsTimeline,
            bool publishScreenshots,
            string loadTagsFromServerOption,
            string publishInterval,
            bool hideIcon,
            string password,
            bool allowUserSettingsEdit,
            bool allowUserOffTheRecord,
            string dataFolderOption,
            string dataFolder,
            bool checkForNewVersion,
            int awayWhenInactiveFor,
            bool showAwayView,
            bool enableScreenshots,
            bool trackPrivateBrowsing,
            bool trackingScheduleEnabled,
            string[] trackingScheduleWeekdays,
            string trackingScheduleFrom,
            string trackingScheduleTo,
            string applicationTracking,
            string applicationsList,
            string webSiteTracking,
            string webSitesList,
            string logOnAs,
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            bool updatePassword)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var settings = new ManicTimeSettings();
            var newDeploymentFile = new JsonDeploymentFile();

            // A data folder is written only for the "custom" option with a non-empty path, so
            // other options keep the client default.
            if (dataFolderOption == "custom")
            {
                if (!string.IsNullOrEmpty(dataFolder))
                {
                    newDeploymentFile.Paths = new PathsSettings
                    {
                        DataDir = dataFolder,
                    };
                }
            }

            if (hideIcon)
            {
                newDeploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;
            }

            // A password that is only whitespace counts as none, and Database is then left unset.
            if (!string.IsNullOrEmpty(password?.Trim()))
            {
                newDeploymentFile.Database = new DatabaseSettings
                {
                    Password = password.Trim(),
                };
            }

            newDeploymentFile.General.AllowEdit = allowUserSettingsEdit;
            // The coming-from-away notification is on only when the tray icon is shown. With
            // hideIcon true it is false whatever showAwayView is.
            newDeploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;
            newDeploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;
            ParseJsonTrackingLists(
                newDeploymentFile,
                applicationTracking,
                applicationsList,
                webSiteTracking,
                webSitesList);
            newDeploymentFile.Screenshots.EnableScreenshots = enableScreenshots;
            ParseJsonTrackingSchedule(
                newDeploymentFile,
                trackingScheduleEnabled,
                trackingScheduleWeekdays,
                trackingScheduleFrom,
                trackingScheduleTo);
            newDeploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
            newDeploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;

            // For "license", both the name and the key must be non-empty after trimming. They are
            // stored as "name\nkey", for example "Acme\nABC-123". Any licenseType other than
            // "license" or "trial" leaves License untouched.
            if (licenseType == "license")
            {
                var key = licenseKey?.Trim();
                if (!string.IsNullOrEmpty(key))
                {
                    var name = licenseName?.Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        newDeploymentFile.Licensing.License =
                            $"{licenseName.Trim()}\n{licenseKey.Trim()}";
                    }
                }
            }
            else if (licenseType == "trial")
            {
                newDeploymentFile.Licensing.License = "trial";
            }

            settings.Upgrade = new ManicTimeSettingsUpgrade
            {
                Check = checkForNewVersion,
            };
            newDeploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

            // Every server-related field below is ignored unless a server URL is given. Without
            // one, the file has no Server section.
            var serverUrlTrim = serverUrl?.Trim();
            if (!string.IsNullOrEmpty(serverUrlTrim))
            {
                var settingsServer = new SettingsServer
                {
                    Url = serverUrl.Trim(),
                };

                // Timelines are added in a fixed order: tags, computer usage, applications,
                // documents. Only the tags timeline gets Home "server", and only when the legacy
                // option is off.
                var timelines = new List<SettingsServerTimelineDto>();
                if (publishTagTimeline)
                {
                    timelines.Add(
                        new SettingsServerTimelineDto
                        {
                            Home = publishTagTimelineLegacy ? null : "server",
                            SchemaName = "ManicTime/Tags"
                        });
                }
                if (publishComputerUsageTimeline)
                {
                    timelines.Add(
                        new SettingsServerTimelineDto
                        {
                            Home = null,
                            SchemaName = "ManicTime/ComputerUsage"
                        });
                }
                if (publishApplicationsTimeline)
                {
                    timelines.Add(
                        new SettingsServerTimelineDto
                        {
                            Home = null,
                            SchemaName = "ManicTime/Applications"
                        });
                }
                if (publishDocumentsTimeline)
                {
                    timelines.Add(
                        new SettingsServerTimelineDto
                        {
                            Home = null,
                            SchemaName = "ManicTime/Documents"
                        });
                }
                settingsServer.Timelines = timelines.ToArray();
                settingsServer.PublishScreenshots = publishScreenshots;
                // An empty or non-numeric interval leaves SyncInterval at its default.
                if (int.TryParse(publishInterval, out var intPublishInterval))
                {
                    settingsServer.SyncInterval = intPublishInterval;
                }
                // "skip" leaves ApproveTagsType unset. Any other value goes through the mapper.
                if (loadTagsFromServerOption != "skip")
                {
                    settingsServer.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
                }
                // Credentials are stored only for the "custom" option with a non-blank username.
                // The username is trimmed but the password is kept exactly as sent.
                if (logOnAs == "custom")
                {
                    var trimClientUsername = clientUsername?.Trim();
                    if (!string.IsNullOrEmpty(trimClientUsername))
                    {
                        settingsServer.Username = clientUsername.Trim();
                        settingsServer.Password = clientPassword;
                    }
                }
                newDeploymentFile.Server = settingsServer;
            }

            // The returned object is newDeploymentFile itself, with stored passwords already
            // filled in. The save runs with a token that never cancels.
            var deploymentFileFromJson = await SaveSetupSettingsJsonAsync(
                newDeploymentFile,
                updatePassword,
                updateClientPassword,
                System.Threading.CancellationToken.None);

            // The XML download is built from the committed file, so it carries the merged
            // passwords.
            var manicTimeSettings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFileFromJson);

            var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
            var serialized = serializer.Serialize(manicTimeSettings, false, true, true);

            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");
            Response.ContentType = MediaTypes.ApplicationXml;
            // UTF8Encoding.GetBytes does not emit a byte-order mark, so the preamble (EF BB BF) is
            // prepended by hand to give the file a UTF-8 BOM.
            return new MemoryStream(
                new UTF8Encoding(true).GetPreamble().Concat(new UTF8Encoding(true).GetBytes(serialized)).ToArray());
        }

        /// <summary>
        /// Carries secrets over from the stored deployment file when the admin chose not to change
        /// them. It then validates the new file, replaces the stored one in a global-scope update
        /// and returns the new file.
        /// </summary>
        async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(
            JsonDeploymentFile newDeploymentFile,
            bool updatePassword, 
            bool updateClientPassword, 
            System.Threading.CancellationToken cancellationToken)
        {
            var deploymentFileFromJson = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
            if (deploymentFileFromJson != null)
            {
                DeploymentFileHelper.Normalize(deploymentFileFromJson, false);
            }

            // When the client password is not being updated, the server password comes from the
            // stored file, but only if a username is set. For example, a username with a stored
            // password keeps that password, while an empty username, no stored file or no stored
            // Server section gives null.
            if (!updateClientPassword)
            {
                if (newDeploymentFile.Server != null)
                {
                    newDeploymentFile.Server.Password =
                        string.IsNullOrEmpty(newDeploymentFile.Server.Username) ? null :
                        deploymentFileFromJson != null ? deploymentFileFromJson.Server?.Password : null;
                }
            }

            if (!updatePassword) 
            {
                // Only a password that was actually typed is swapped for the stored one. A blank
                // field left Database null in Post, and it stays null here. A typed password with
                // updatePassword false becomes the stored password, or null if none is stored.
                if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                {
                    newDeploymentFile.Database.Password = deploymentFileFromJson?.Database?.Password;
                }
            }

            // Validation runs before the updater is opened, so a rejected file never reaches the
            // commit.
            DeploymentFileHelper.Validate(newDeploymentFile);

            using (var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(
                cancellationToken).ConfigureAwait(false))
            {
                // The new file replaces the stored one as a whole. Nothing else from the old file
                // survives except the passwords copied above.
                globalAppSettingsUpdater.SetDeploymentFile(newDeploymentFile);
                // The update takes effect only on this commit, and the updater is disposed right
                // after it.
                await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            return newDeploymentFile;
        }

        /// <summary>
        /// Null input gives null, so the list it fills stays unset. Otherwise each line of the text
        /// becomes one trimmed entry, with empty lines dropped.
        /// </summary>
        string[] SplitTrackingList(string setting)
        {
            if (setting == null)
            {
                return null;
            }

            return setting.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).ToArray();
        }

        /// <summary>
        /// A disabled schedule or missing weekdays leaves Schedule unset. Otherwise every selected
        /// day gets the same single window. For example, ["1", "3"] with "08:00" and "17:30" yields
        /// two Days, each enabled from 08:00 to 17:30. Bad times or day numbers throw from the
        /// Parse calls, and the exception reaches Post.
        /// </summary>
        void ParseJsonTrackingSchedule(
            JsonDeploymentFile dto,
            bool trackingScheduleEnabled,
            string[] trackingScheduleWeekdays,
            string trackingScheduleFrom,
            string trackingScheduleTo)
        {
            if (!trackingScheduleEnabled || trackingScheduleWeekdays == null)
            {
                return;
            }

            var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
            var trackTo = TimeSpan.Parse(trackingScheduleTo);

            dto.Tracking.Schedule = new TrackingScheduleDto();
            dto.Tracking.Schedule.Days = 
                trackingScheduleWeekdays.Select(
                    t => new Day(
                        int.Parse(t),
                        new[]
                        {
                            new TrackingEnabledDto(
                                $"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}")
                        })).ToArray();
        }

        /// <summary>
        /// If both settings are "all", no TrackingLists object is written. Otherwise one is created
        /// with IncludeChildProcesses false. "only" fills the whitelist, "except" fills the
        /// blacklist, and any other value leaves that side's lists unset. For example,
        /// applicationTracking "only" with "chrome.exe\nword.exe" gives a two-entry process
        /// whitelist.
        /// </summary>
        void ParseJsonTrackingLists(
            JsonDeploymentFile dto,
            string applicationTracking,
            string applicationsList,
            string webSiteTracking,
            string webSitesList)
        {
            if (applicationTracking == "all" && webSiteTracking == "all")
            {
                return;
            }

            dto.Tracking.TrackingLists = new TrackingListsDto
            {
                IncludeChildProcesses = false
            };

            if (applicationTracking == "only")
            {
                dto.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
            }
            else if (applicationTracking == "except")
            {
                dto.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
            }
            
            if (webSiteTracking == "only")
            {
                dto.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
            }
            else if (webSiteTracking == "except")
            {
                dto.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
            }
        }
    }
}
