/*
 * Gets the allowed operations for one user by calling the batch overload with a one-element array
 * and taking the Value of its single entry; Single throws if the result does not hold exactly one
 * entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
	public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
		this IUserService userService, ServerUser user,
		int currentUserId, CancellationToken cancellationToken = default)
	{
		var operations = (await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false)).Single();
		return operations.Value;
	}
}
