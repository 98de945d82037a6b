/*
 * Serves the admin setup endpoints that produce a tracker deployment file and test the client
 * account the file would use. Every action first asserts the CreateSetup operation on the caller's
 * token. Get returns the stored deployment content after a license check. Post returns the same
 * content as a JSON attachment, with a server URL taken from the request when none is stored.
 * CheckUser tests a username against the server's user database under ManicTime authentication,
 * and otherwise as a Windows account through a PrincipalContext; errors caught inside it are
 * reported as Invalid.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Runtime.Versioning;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    GlobalAppSettings globalAppSettings,
    IUserDatabase userDatabase,
    ILogger<SetupController> logger
    ) : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ILogger<SetupController> _logger = logger;

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // The license check runs before the content is returned; CheckUser calls the same check
        // with false as the second argument.
        LicenseChecks.CheckLicense(deploymentContent, true);
        return deploymentContent;
    }
    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    [SuppressMessage("Critical Bug", "S2583: Change this condition so that it does not always evaluate to \"True\". Some code paths are unreachable", Justification = "<Pending>")]
    public async Task<object> CheckUser(string? clientUsername, string? clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (String.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            var settings = _globalAppSettings.GetSnapshot();

            if (settings.AuthenticationType() == "ManicTime")
            {
                // The username is lower-cased before the lookup, so "Alice" is queried as "alice".
                var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);

                if (serverUsers.Length == 0)
                    return ClientValidStatus.Invalid;

                // An account counts as usable only when its LockSecret is null. If more than one
                // match has a null LockSecret, SingleOrDefault throws and the catch below returns
                // Invalid.
                var serverManicTimeUser = serverUsers.SingleOrDefault(user => user.LockSecret == null);

                // Matching users exist but every one carries a lock secret, so the result is
                // Locked rather than Invalid.
                return serverManicTimeUser != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
            }

#pragma warning disable CA1416
            var split = clientUsername.Split('\\');

            if (split.Length != 2)
                return ClientValidStatus.Invalid;

            // When updateClientPassword is false, the submitted password is ignored and the
            // password stored in the deployment file's server section is tested instead. If that
            // section is missing, the password is null.
            if (!updateClientPassword)
            {
                var serverClientSettings = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                LicenseChecks.CheckLicense(serverClientSettings, false);
                clientPassword = serverClientSettings?.Server?.Password;
            }

            // split[0] is the domain or machine name and split[1] is the account name.
            return CheckWindowsUser(split[0], split[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
        }
        catch (Exception exception)
        {
            // Errors are logged with the username and returned as Invalid instead of being
            // propagated.
            _logger.LogError(exception, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [SuppressMessage("API Design", "S6967: Some input parameters of this controller action are not validated.", Justification = "<Pending>")]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // The headers are set before the body is written, so the JSON arrives as an attachment
        // named ManicTimeTrackerSettings.json.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        // With no stored deployment content an empty DTO is used, so the download still gets a
        // server section and the override marker.
        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var server = deploymentContent.Server ?? (deploymentContent.Server = new ClientSettingsServerDto());
        // A missing URL is built from this request's scheme, "://" and host, including any port. A
        // stored URL is kept.
        server.Url ??= $"{Request.Scheme}://{Request.Host}";
        // Every downloaded file carries _override set to "forbid", whatever the stored content
        // held.
        deploymentContent._override = "forbid";

        // Property names are written in camel case and null values are omitted, so unset DTO
        // properties do not appear in the file.
        return Json(deploymentContent,
            new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
    }

    /// <summary>
    /// PrincipalContext is a Windows API, so the method is marked Windows-only; CA1416 is
    /// suppressed where CheckUser reaches it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string clientUsername, string? clientPassword)
    {
        // A domain equal to this machine's name, ignoring case, is checked against local machine
        // accounts. Any other name is treated as a domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, domain);
            // Wrong credentials return false. Exceptions from creating the context or validating
            // are logged and also give false.
            return context.ValidateCredentials(clientUsername, clientPassword);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error checking Windows user {user}", clientUsername);
            return false;
        }
    }
}


public class SetupPostViewModel
{
    public string? ServerUrl { get; set; }
    public string? DataFolderOption { get; set; }
    public string? DataFolder { get; set; }
    public string? LogOnAs { get; set; }
    public string? ClientUsername { get; set; }
    public string? ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string? ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
