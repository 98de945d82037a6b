/*
 * Immutable record holding an Active Directory domain's name, compared by value.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);
