using System.DirectoryServices.ActiveDirectory;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// Lists the domains of the forest the server's machine belongs to.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
    public ActiveDirectoryDomain[] GetDomains()
    {
        using var forest = Forest.GetCurrentForest();
        return forest.Domains
            .Cast<Domain>()
            .Select(domain =>
            {
                using (domain)
                {
                    return new ActiveDirectoryDomain(domain.Name);
                }
            })
            .ToArray();
    }
}
