/*
 * Represents a Windows account keyed by its security identifier string, with the account name and
 * an optional callback that looks up a display name by SID. The factory builds one from a Windows
 * identity and refuses null and anonymous identities. Details are fetched on demand: the callback,
 * if any, runs under a token that cancels at the timeout or when the caller cancels, and without a
 * callback the full name is null.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IWindowsUserSource
    {
        private readonly Func<string, CancellationToken, Task<string>>? _getDisplayNameBySidAsync;

        public string UserType => "Windows";
        public string UserKey { get; }
        public string Username { get; }
        public string Sid => UserKey;

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string>>? getDisplayNameBySidAsync = null)
        {       
            UserKey = securityId;
            Username = username;
            _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
        }

        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string>>? getDisplayNameBySidAsync = null)
        {
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException(nameof(windowsIdentity));
            }
            if (windowsIdentity.User == null)
            {
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
            }
                
            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Both sources are disposed when the method ends; the linked token fires on whichever
            // comes first, e.g. with a 5-second timeout a lookup still running at 5 seconds is
            // cancelled even if the caller never cancels.
            using var timeoutCancellationTokenSource = new CancellationTokenSource(timeout);
            using var overallCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken);
            
            var fullName = _getDisplayNameBySidAsync != null ? await _getDisplayNameBySidAsync(UserKey, overallCancellationTokenSource.Token) : null;
            return new UserDetails(Username, fullName);
        }
    }
}
