using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    /// <summary>
    /// The main assembly's informational version (without a source revision), else its version.
    /// </summary>
    public string ApplicationVersionString { get; } =
        MainAssembly.Current.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ??
        MainAssembly.Current.GetName().Version!.ToString();
}
