/*
 * Registers an HTTP Basic authentication scheme and a middleware that makes an authenticated
 * request's user the ambient user context. The handler decodes the Authorization header and looks
 * the user up by lower-cased name among users of type ManicTime. It verifies the password and
 * stores the user in HttpContext.Items. UseUserContext reads that Items entry, so it has to sit in
 * the pipeline after authentication has run.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The server's own authentication: HTTP Basic user name and password, checked against the user
/// store. An authenticated request then runs in its user's context.
/// </summary>
public class ManicTimeAuthenticationModule
{
    public const string SchemeName = "ManicTime";

    public static void AddAuthentication(IServiceCollection services) =>
        services.AddAuthentication(SchemeName).AddScheme<AuthenticationSchemeOptions, Handler>(SchemeName, null);

    public static void UseUserContext(IApplicationBuilder app) => app.Use(async (context, next) =>
    {
        // Requests without an authenticated user get no scope, so accessors see no user and the
        // NotSet token.
        if (context.Items[typeof(ServerUser)] is not ServerUser user)
        {
            await next(context);
            return;
        }

        // The scope is disposed after the rest of the pipeline finishes, which restores the
        // previous context; the token carries no extra operations, so only a super admin is
        // authorized for anything.
        using var scope = context.RequestServices.GetRequiredService<IUserContextScopeFactory>()
            .Create(new UserContext(user, AuthorizationToken.ForUser(user), SettingsScopes.User(user.UserId)));
        await next(context);
    });

    private class Handler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        IUserDatabase userDatabase, PasswordHasher passwordHasher)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        /// <summary>
        /// Only an active, unlocked user with a password that matches is authenticated.
        /// </summary>
        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // A missing header, or any scheme other than exactly "Basic" (case-sensitive), gives
            // NoResult rather than a failure.
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != "Basic")
            {
                return AuthenticateResult.NoResult();
            }

            string[] credentials;
            try
            {
                // Splitting into at most two parts keeps colons in the password: "ann:pa:ss" gives
                // user "ann" and password "pa:ss". A null parameter decodes to an empty string.
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
            }
            catch (FormatException)
            {
                return AuthenticateResult.Fail("Malformed credentials.");
            }

            // Without a colon there is one part, so no users are looked up and the request fails
            // below.
            var users = credentials.Length != 2
                ? []
                : await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", credentials[0].ToLowerInvariant()), Context.RequestAborted);
            // Locked users (LockSecret set), inactive users and users without a stored password
            // never match, whatever password is sent.
            var user = users.SingleOrDefault(u => u.LockSecret == null && u.IsActive && u.Password != null && passwordHasher.VerifyHashedPassword(u.Password, credentials[1]));
            if (user == null)
            {
                return AuthenticateResult.Fail("Invalid user name or password.");
            }

            // UseUserContext reads this entry to open the user's context scope.
            Context.Items[typeof(ServerUser)] = user;
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            // Asks the client for Basic credentials; the base handler sets the 401 status.
            Response.Headers.WWWAuthenticate = "Basic realm=\"Server\"";
            return base.HandleChallengeAsync(properties);
        }
    }
}
