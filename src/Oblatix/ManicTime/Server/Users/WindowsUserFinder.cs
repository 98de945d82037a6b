/*
 * Resolves Windows accounts by name or security identifier and reads their display name and e-mail
 * from the machine or domain directory. A name lookup is translated to a security identifier,
 * which FindByIdentityReference then translates back to an account name. Every returned
 * WindowsUser therefore holds the identifier string as its key and the resolved account name, and
 * gets GetUserDetailsAsync as its details lookup.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
	[SupportedOSPlatform("windows")]
	public WindowsUser Find(string username)
	{
		// Bare names get the machine's NetBIOS domain as a prefix, so alice becomes the domain
		// name, a backslash and alice; names with a backslash or an at sign are used as given.
		var identifier = username.Contains('\\') || username.Contains('@')
			? username
			: $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";

		var ntAccount = new NTAccount(identifier);
		try
		{
			return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
		}
		catch (SystemException)
		{
			return null;
		}
	}

	/// <summary>
	/// Like Find, and tells a name that no account has apart from a search that failed.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public (WindowsUser, UserSearchError?) FindByName(string username)
	{
		try
		{
			var user = FindByIdentityReference(new NTAccount(username.Contains('\\') || username.Contains('@')
				? username
				: $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}").Translate(typeof(SecurityIdentifier)));
			return (user, user == null ? UserSearchError.UserNotFound : null);
		}
		catch (IdentityNotMappedException)
		{
			return (null, UserSearchError.UserNotFound);
		}
		catch (SystemException)
		{
			return (null, UserSearchError.SearchFailed);
		}
	}

	[SupportedOSPlatform("windows")]
	public WindowsUser FindBySecurityId(string securityIdentifier)
	{
		return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
	}

	[SupportedOSPlatform("windows")]
	public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
	{
		return Task.Run(() =>
		{
			try
			{
				// Machine accounts are tried before the domain, and the first result with a name
				// wins; a lookup that returns no name moves on to the next context.
				var contextTypes = new[] { ContextType.Machine, ContextType.Domain, };
				foreach (var contextType in contextTypes)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var userDetails = GetUserDetails(securityIdentifier, contextType);
					cancellationToken.ThrowIfCancellationRequested();
					if (userDetails?.Name != null)
					{
						return userDetails;
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}

			return null;
		}, cancellationToken);
	}

	[SupportedOSPlatform("windows")]
	private UserDetails GetUserDetails(string sid, ContextType contextType)
	{
		try
		{
			using var context = new PrincipalContext(contextType);
			using var userPrincipal = UserPrincipal.FindByIdentity(context, sid);
			if (userPrincipal != null)
			{
				return new UserDetails(userPrincipal.DisplayName, userPrincipal.EmailAddress);
			}
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}

		return null;
	}

	[SupportedOSPlatform("windows")]
	private WindowsUser FindByIdentityReference(IdentityReference identityReference)
	{
		try
		{
			var ntIdentityReference = identityReference.Translate(typeof(NTAccount));
			return new WindowsUser(identityReference.ToString(), ntIdentityReference.Value,
				GetUserDetailsAsync);
		}
		catch (IdentityNotMappedException)
		{
			return null;
		}
	}
}
