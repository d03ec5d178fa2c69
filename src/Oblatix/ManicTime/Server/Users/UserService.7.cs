using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		private async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}", null))
			{
				var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
				// Only users holding a reset secret are touched; a missing request date counts as
				// expired. Age uses local time and must exceed one full day, e.g. a request made
				// 25 hours ago is cleared, 23 hours ago kept.
				foreach (var user in allUsers.Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null || DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1)))
				{
					// Each user is saved separately, so cancellation can leave some expired resets
					// cleared and others not.
					await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
