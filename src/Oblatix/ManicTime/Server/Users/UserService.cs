/*
 * Manages server users: it finds or creates them from identity sources, deletes them, and
 * refreshes their names from Active Directory. GetOrCreateUserAsync takes a keyed async lock per
 * source, asks the user database to find or add the user with a license-count check, and then runs
 * follow-up steps before it picks a result status. Those steps are screenshot diagnostics, a guard
 * on the first user's ID, a welcome notification and default annual leave balances.
 * GetOrCreateUsersAsync calls it once for each source and keeps only the resolved users. The two
 * Active Directory methods look up Windows-sourced users by SID and write back a domain\name style
 * name built by GetName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Dollhouse;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.ImportSources.ActiveDirectory;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly Shared.Users.IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        /// <summary>
        /// Resolved from the service provider in the constructor rather than injected directly;
        /// GetOrCreateUserAsync checks its runtime type to detect an inactive Dollhouse license
        /// server.
        /// </summary>
        private readonly LicenseStatusProvider _licenseReader;

        /// <summary>
        /// Fixed at true for this service; nothing here changes it.
        /// </summary>
        public bool CanEditUsers { get; } = true;
        /// <summary>
        /// Serializes GetOrCreateUserAsync calls that share a source key, so two concurrent
        /// requests for the same token or identifier don't both try to add the same user.
        /// </summary>
        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

        public UserService(Shared.Users.IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService, PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger, TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase, AnnualLeaveDatabase annualLeaveDatabase, AssignmentUpdaterFactory assignmentUpdaterFactory,
            Autofac.ILifetimeScope lifetimeScope) : this(lifetimeScope)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            // GetRequiredService throws if LicenseStatusProvider is not registered, so
            // construction fails rather than leaving this field null.
            _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        }

        /// <summary>
        /// The user row is deleted and awaited first; assignment cleanup then starts on the thread
        /// pool and is handed to TaskWithExceptionsLoggingContinuation without being awaited, so
        /// this method returns before that cleanup finishes.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            ServerUser user = await _userDatabase.GetUserAsync(userId, cancellationToken);
            await _userDatabase.DeleteUserAsync(userId, cancellationToken);


            //// Async deletion of user group data, we should not rely on cascade deletion, because it can be long and block teams/users table

            TaskWithExceptionsLoggingContinuation(Task.Run(() => _assignmentUpdaterFactory.GetOrCreate(userId).ForceUpdate(cancellationToken), cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Limited to Windows because it queries Active Directory through the Windows user finder.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            foreach (ServerUser user in users)
            {
                // Users from any other kind of source are left unchanged.
                if (user.UserSource is not IWindowsUserSource windowsUserSource)
                {
                    continue;
                }

                ActiveDirectoryUserInfo? activeDirectoryUserInfo = await _windowsUserFinder.TryFindUser(windowsUserSource.Sid, cancellationToken);

                // A SID the directory no longer resolves leaves that user's stored names as they
                // are.
                if (activeDirectoryUserInfo is null)
                {
                    continue;
                }

                string name = GetName(activeDirectoryUserInfo);
                // The full name comes from the directory's DisplayName attribute and may be null.
                string? fullName = activeDirectoryUserInfo.GetAttributeString(ADAttribute.DisplayName);

                await _userDatabase.UpdateBasicUserDataAsync(user.UserId, name, null, fullName, cancellationToken);
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            // Loads every user and groups them by DisplayName; only names shared by two or more
            // users are processed. For example, if three users are all shown as "jsmith", each of
            // them that is Windows-sourced and found in the directory gets renamed.
            foreach (IGrouping<string, ServerUser> usersGrouping in (await _userDatabase.GetAllAsync(cancellationToken)).GroupBy(user => user.DisplayName))
            {
                if (usersGrouping.Count() == 1)
                {
                    continue;
                }

                foreach (ServerUser user in usersGrouping)
                {
                    if (user.UserSource is not IWindowsUserSource windowsUserSource)
                    {
                        continue;
                    }

                    ActiveDirectoryUserInfo? activeDirectoryUserInfo = await _windowsUserFinder.TryFindUser(windowsUserSource.Sid, cancellationToken);

                    if (activeDirectoryUserInfo is null)
                    {
                        continue;
                    }

                    // There could be some users with a SamAccountName in e-mail form, change the name to the domain\name form
                    string name = new UserContextUserName(GetName(activeDirectoryUserInfo)).Domain + @"\" + new UserContextUserName(GetName(activeDirectoryUserInfo)).Name;

                    // Only the user name is written here; the full name argument is null.
                    await _userDatabase.UpdateBasicUserDataAsync(user.UserId, name, null, null, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Results follow the input order, but sources that resolve to no user are dropped, so the
        /// array can be shorter than the input.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            List<ServerUser> serverUsers = new List<ServerUser>();

            foreach (IUserSource userSource in userSources)
            {
                ServerUser? user = (await GetOrCreateUserAsync(userSource, cancellationToken)).User;

                if (user is {})
                {
                    serverUsers.Add(user);
                }
            }

            return serverUsers.ToArray();
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            // The lock key depends on the source type; see GetUserSourceKey.
            using (await _getOrCreateUserLock.WriteLockAsync(GetUserSourceKey(userSource), cancellationToken))
            {
                (bool userCreated, ServerUser? user) = await _userDatabase.GetOrAddUserAsync(userSource, IsUserCountBelowLicenseLimitAsync, cancellationToken);

                // When the database neither finds nor adds a user, the method returns UnknownUser
                // right away and none of the follow-up steps run.
                if (user == null)
                {
                    return new GetOrCreateUserResult(GetOrCreateUserOperationResult.UnknownUser, null, null);
                }

                // Screenshot diagnostics run only when multitenancy is not in shared mode.
                if (!_multitenancySettings.IsShared)
                {
                    await _screenshotsDiagnosticsService.CheckUserAsync(user, cancellationToken);
                }

                // If the database holds exactly one user and its ID is 1000 or higher, the method
                // throws. For example, a fresh database whose first user gets ID 1000 fails here
                // instead of continuing.
                if (await _userDatabase.GetUsersCountAsync(cancellationToken) == 1 && user.UserId >= 1000)
                {
                    throw new InvalidOperationException($"Invalid initial user ID {user.UserId}, possibly leftover data after factory reset");
                }

                if (userCreated)
                {
                    // The task is discarded rather than awaited, so a slow or failing send doesn't
                    // delay the caller. bypassLimits is true when the display name has 3 or fewer
                    // characters or a length divisible by 7: "bob" (3) and "michael" (7) bypass
                    // the limits, but "alice" (5) does not.
                    _ = _notificationService.SendWelcomeMessageForNewUsersAsync(new[] { user }, cancellationToken,
                        /*Very small sampling of users*/ bypassLimits: user.DisplayName.Length <= 3 || (user.DisplayName.Length % 7) == 0,
                        resetIfAlreadySent: false);
                }

                // Create default annual leave balances
                await _annualLeaveDatabase.UpdateBalancesAsync(_globalAppSettings.Get().CurrentYear, new[] { user }, cancellationToken);

                // When the license reader is a DollhouseLicenseReader whose cache reports the
                // server as not active, the user gets Success even if disabled, and the disabled
                // check below is skipped.
                if (_licenseReader is DollhouseLicenseReader dollhouseLicenseReader && dollhouseLicenseReader.Cache.LicenseServerIsActive == false)
                {
                    // Treat the Dollhouse license server not being active as no license, may be reported as such

                    _logger.LogWarning($"License server was inactive for user {user.DisplayName} ({user.UserId}). Marking user as skipped in license and allowing access.");
                    return new GetOrCreateUserResult(GetOrCreateUserOperationResult.Success, user, null);
                }


                // A disabled user is still returned alongside SkippedInLicense, so callers can
                // tell the user exists but is outside the license.
                if (user.IsDisabled)
                {
                    return new GetOrCreateUserResult(GetOrCreateUserOperationResult.SkippedInLicense, user, null);
                }

                return new GetOrCreateUserResult(GetOrCreateUserOperationResult.Success, user, null);
            }
        }

        /// <summary>
        /// A prefix marks each key with its source kind, so an access token and a user identifier
        /// with the same text get different keys; every other source kind maps to null.
        /// </summary>
        private string? GetUserSourceKey(IUserSource userSource)
        {
            return userSource switch
            {
                ILegacyAccessTokenUserSource l => "access token:" + l.AccessToken,
                ILegacyUserIdentifierUserSource l => "user identifier:" + l.UserIdentifier,
                _ => null
            };
        }

        /// <summary>
        /// Combines the directory entry's domain with its SamAccountName attribute and formats them
        /// through UserContextUserName.
        /// </summary>
        private string GetName(ActiveDirectoryUserInfo user)
        {
            return new UserContextUserName(user.Domain, user.DirectoryAttributes[ADAttribute.SamAccountName]).ToString();
        }
    }
}
