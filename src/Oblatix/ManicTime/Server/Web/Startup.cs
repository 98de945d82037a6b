using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The web application: MVC controllers (Newtonsoft JSON) of the server's and the additional assemblies,
/// authentication, UI requests, data protection and App Insights.
/// </summary>
public class Startup(IConfiguration configuration, IContainer container, Assembly[] additionalControllerAssemblies)
{
    public void ConfigureServices(IServiceCollection services)
    {
        var mvc = services.AddControllers(options => options.Filters.Add<OperationNotAuthorizedFilter>()).AddNewtonsoftJson();
        foreach (var assembly in additionalControllerAssemblies)
        {
            mvc.AddApplicationPart(assembly);
        }

        var requestTypeCache = new RequestTypeCache(additionalControllerAssemblies.Prepend(typeof(Startup).Assembly));
        services.AddSingleton(requestTypeCache);
        foreach (var (service, implementation) in requestTypeCache.HandlerTypes)
        {
            services.AddTransient(service, implementation);
        }

        ManicTimeAuthenticationModule.AddAuthentication(services);
        services.AddAuthorization();

        services.ConfigureDataProtection(container);

        var samplingSection = configuration.GetSection("AppInsightsSampling");
        services.Configure<AppInsightsSamplingSettings>(samplingSection);
        services.AddApplicationInsightsTelemetry(options =>
        {
            // A percentage from 0 to 100 replaces the built-in adaptive sampling (ConfigureAppInsights).
            options.EnableAdaptiveSampling = samplingSection.GetValue<double?>("Percentage") is not (>= 0 and <= 100);
            // It would query the Azure VM metadata address at every start.
            options.EnableAzureInstanceMetadataTelemetryModule = false;
        });
    }

    public void Configure(IApplicationBuilder app)
    {
        app.ConfigureAppInsights();
        app.UseRouting();
        app.UseAuthentication();
        ManicTimeAuthenticationModule.UseUserContext(app);
        app.UseUi();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
