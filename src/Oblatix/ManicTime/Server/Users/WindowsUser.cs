/*
 * Represents a Windows account keyed by its security identifier string, with the account name
 * serving as both Username and Name. Directory details are not held here: GetUserDetailsAsync
 * passes the key, under a timeout, to a lookup delegate supplied at construction.
 */
using System;
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
	private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

	public string UserType => "Windows";

	public string UserKey { get; }

	public string Username { get; }

	public string Name => Username;

	/// <summary>
	/// The account is known by its security identifier; its directory GUID and e-mail are not
	/// known here (the e-mail comes with GetUserDetailsAsync).
	/// </summary>
	public string ObjectSid => UserKey;

	public string? ObjectGuid => null;

	public string? Email => null;

	public WindowsUser(string securityId, string username,
		Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
	{
		UserKey = securityId;
		Username = username;
		_getUserDetailsBySidAsync = getUserDetailsBySidAsync;
	}

	/// <summary>
	/// Throws for a null identity and for one with no user security identifier, which is the
	/// anonymous case.
	/// </summary>
	public static WindowsUser Create(WindowsIdentity windowsIdentity,
		Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
	{
		if (windowsIdentity == null)
		{
			throw new ArgumentNullException(nameof(windowsIdentity));
		}

		if (windowsIdentity.User == null)
		{
			throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
		}

		return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
	}

	public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		// The linked source cancels when either the caller's token fires or the timeout passes.
		// For example, a 30-second timeout ends the lookup after 30 seconds at most, if the
		// delegate honors the token. The source is disposed once the awaited call returns.
		using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		cancellationTokenSource.CancelAfter(timeout);
		return await _getUserDetailsBySidAsync(UserKey, cancellationTokenSource.Token);
	}
}
