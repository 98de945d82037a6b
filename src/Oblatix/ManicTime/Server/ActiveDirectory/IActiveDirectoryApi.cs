/*
 * Contract for listing Active Directory domains as ActiveDirectoryDomain values.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

public interface IActiveDirectoryApi
{
    ActiveDirectoryDomain[] GetDomains();
}
