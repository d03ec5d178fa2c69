/*
 * Gets the allowed operations for one user by calling the batch overload with a one-element array
 * and taking its single entry's value; Single throws if the batch result holds no entry or more
 * than one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
            this IUserService userService, 
            Shared.Users.ServerUser user,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            var allowedOperations = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
            return allowedOperations.Single().Value;
        }
    }
}
