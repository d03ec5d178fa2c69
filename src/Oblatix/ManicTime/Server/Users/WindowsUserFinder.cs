/*
 * Resolves Windows accounts by account name or SID into WindowsUser objects, and reads display
 * names and Active Directory attributes for a SID. Name lookups translate between NT account names
 * and SIDs and give null when an identity cannot be mapped. Directory queries run on the thread
 * pool through Task.Run, and their errors are logged and turned into null results instead of being
 * thrown. Every WindowsUser built here gets GetDisplayNameAsync as its display-name callback, so
 * later detail requests query the local machine first and then the domain.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Plugins.ImportSources.ActiveDirectory;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;
using ContextType = System.DirectoryServices.AccountManagement.ContextType;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        var userAccountName = username.Contains('\\') || username.Contains('@')
            ? username
            : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;

        // Any SystemException from reading or translating the name gives null instead of an error,
        // including an account that cannot be mapped.
        try
        {
            var ntAccount = new NTAccount(userAccountName);
            return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsUser FindBySecurityId(string securityIdentifier)
    {
        // Unlike Find, an unparsable SID string is not caught here, so the SecurityIdentifier
        // constructor's exception reaches the caller; a valid SID with no account gives null.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    /// <summary>
    /// Looks the user up in the domain by its SID; null when it is not found or the directory
    /// cannot be reached.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public Task<ActiveDirectoryUserInfo?> TryFindUser(string securityIdentifier, CancellationToken cancellationToken)
    {
        // The token only prevents the work from starting if it is already cancelled; once running,
        // the blocking directory query is not interrupted.
        return Task.Run(() =>
            {
                try
                {
                    using var context = new PrincipalContext(ContextType.Domain);
                    using var userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, securityIdentifier);
                    // The result pairs the context's name with the account's SAM name and display
                    // name, either of which can be null when the directory holds no value.
                    return userPrincipal == null ? null : new ActiveDirectoryUserInfo(context.Name, new Dictionary<ADAttribute, string>
                    {
                        [ADAttribute.SamAccountName] = userPrincipal.SamAccountName,
                        [ADAttribute.DisplayName] = userPrincipal.DisplayName,
                    });
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    return null;
                }
            },
            cancellationToken);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
            {
                try
                {
                    // The local machine is tried before the domain, so a local account's display
                    // name wins. The token is checked around each lookup because a query in
                    // progress cannot be stopped, and a cancellation thrown here is caught below,
                    // logged and returned as null rather than as a cancelled task.
                    foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        var displayNameCandidate = GetDisplayName(securityIdentifier, contextType);
                        
                        cancellationToken.ThrowIfCancellationRequested();

                        if (displayNameCandidate != null)
                        {
                            return displayNameCandidate;
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }

                return null;
            },
            cancellationToken);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string? GetDisplayName(string securityId, ContextType contextType)
    {
        try
        {
            using var context = new PrincipalContext(contextType);
            // A failure in one context is logged and gives null, so the caller goes on to the next
            // context.
            using var userPrincipal = UserPrincipal.FindByIdentity(context, securityId);
            if (userPrincipal != null)
            {
                return userPrincipal.DisplayName;
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }
    
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            // A SID that no account maps to gives null; other translation errors are not caught
            // here.
            var ntAccount = identityReference.Translate(typeof(NTAccount));
            return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetDisplayNameAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
