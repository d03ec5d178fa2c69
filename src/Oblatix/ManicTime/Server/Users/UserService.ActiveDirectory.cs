/*
 * Refreshes names from Active Directory for a set of users inside one profiling scope. Each user's
 * update is awaited before the next starts, and an exception from one user stops the users after
 * it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var profilingScope = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
            
            foreach (var user in users)
            {
                await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
