/*
 * Builds the server's Autofac container from the settings and startup arguments passed to Create,
 * and returns it as an IServiceProvider. Microsoft logging services are copied in first, then
 * instances, modules and single-instance types are registered. A build callback hands the resolved
 * LicenseResolver to LicenseController. The container also registers itself as IContainer.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Builds the server's container: every part of the program is registered here.
/// </summary>
public class AutofacConfiguratorFactory
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerStartupArguments _startupArguments;

    private AutofacConfiguratorFactory(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
    {
        _appSettings = appSettings;
        _startupArguments = startupArguments;
    }

    public static AutofacConfiguratorFactory Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) =>
        new(appSettings, startupArguments);

    public IServiceProvider Configure()
    {
        var services = new ServiceCollection();
        services.AddLogging();

        var builder = new ContainerBuilder();
        // Copies the collection's registrations, here only logging, into Autofac; anything added
        // to services after this line is not included.
        builder.Populate(services);
        builder.RegisterInstance(_appSettings);
        builder.RegisterInstance(_startupArguments);
        // Has the default per-dependency lifetime, so each resolve takes a fresh snapshot of the
        // settings.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(TimeProvider.System);

        builder.RegisterModule<AutofacRegistrationModule>();
        builder.RegisterType<ClientSettingsRepository>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentVersionToken>().SingleInstance();
        builder.RegisterType<DocumentHashApiKeyProvider>().SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<FileSystemXmlRepository>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterUsers();
        builder.RegisterWeb();

        builder.RegisterActiveDirectory();
        builder.RegisterPrimaryTeams();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        // Runs once after Build. Until then GetLicenseInfo sees no resolver, so it returns no
        // licence and zero licensed users.
        builder.RegisterBuildCallback(scope => LicenseController.Initialize(scope.Resolve<LicenseResolver>()));

        IContainer? container = null;
        // The lambda reads container only when IContainer is resolved, which works once Build has
        // returned. ExternallyOwned stops the container from disposing itself.
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        container = builder.Build();
        return new AutofacServiceProvider(container);
    }
}
