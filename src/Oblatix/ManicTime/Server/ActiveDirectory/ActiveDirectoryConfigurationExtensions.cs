/*
 * Registers WindowsActiveDirectoryApi as a single shared IActiveDirectoryApi only on Windows, with
 * the CA1416 platform warning suppressed around it; elsewhere the builder comes back unchanged.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
#pragma warning disable CA1416
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
        }
#pragma warning restore CA1416

        return builder;
    }
}
