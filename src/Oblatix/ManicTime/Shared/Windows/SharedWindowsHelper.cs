using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

[SupportedOSPlatform("windows")]
public static class SharedWindowsHelper
{
    private const int NetSetupDomainName = 3;

    /// <summary>
    /// The NetBIOS name of the domain the machine is joined to; outside a domain, the machine's
    /// own name (which qualifies its local accounts).
    /// </summary>
    public static string GetMachineNetBiosDomain()
    {
        if (NetGetJoinInformation(null, out var name, out var joinStatus) != 0)
        {
            return Environment.MachineName;
        }

        try
        {
            return joinStatus == NetSetupDomainName ? Marshal.PtrToStringUni(name) ?? Environment.MachineName : Environment.MachineName;
        }
        finally
        {
            NetApiBufferFree(name);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr nameBuffer, out int joinStatus);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
