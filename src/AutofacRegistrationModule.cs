/*
 * Registers both license types with Autofac as single instances, so every resolution shares one
 * object.
 */
using Autofac;

public class AutofacRegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}
