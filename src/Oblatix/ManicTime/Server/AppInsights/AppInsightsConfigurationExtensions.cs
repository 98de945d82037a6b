using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(
        this IApplicationBuilder app)
    {
        var appInsightsSamplingSettings = app.ApplicationServices
            .GetService<IOptions<AppInsightsSamplingSettings>>()
            !.Value;

        // Sampling is configured only for a percentage from 0 to 100; null or out-of-range leaves
        // the default pipeline untouched.
        if (appInsightsSamplingSettings.Percentage is >= 0 and <= 100)
        {
            // dotnet core has its own internal sampling settings that can rather be excluded
            // we don't want internal sampling to skip some of our own logs which may be configured
            // to not be sampled.
            // https://learn.microsoft.com/en-us/azure/azure-monitor/app/api-filtering-sampling?tabs=react#configuring-sampling-overrides-for-requests-with-low-value
            // it allows you to configure which telemetry should not be sampled by specifying the telemetry type, category of the log, and minimum severity category.
            TelemetryProcessorChainBuilder telemetryProcessorChainBuilder = app.ApplicationServices
                .GetService<TelemetryConfiguration>()
                !.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            // The extended processor is added ahead of sampling so it can force items to 100
            // percent before the sampler decides.
            if (appInsightsSamplingSettings.ExcludedCategories is not null ||
                appInsightsSamplingSettings.ExcludedMinSeverityLevel is not null)
            {
                telemetryProcessorChainBuilder
                    .Use(next => new ExtendedSamplingTelemetryProcessor(
                        next,
                        appInsightsSamplingSettings.ExcludedCategories,
                        appInsightsSamplingSettings.ExcludedMinSeverityLevel));
            }

            // The sampler takes excluded types as one comma-separated string, e.g.
            // ["Request","Exception"] becomes "Request,Exception".
            var excludedTypes = appInsightsSamplingSettings.ExcludedTypes == null
                ? null
                : string.Join(",", appInsightsSamplingSettings.ExcludedTypes);

            telemetryProcessorChainBuilder
                .UseSampling(appInsightsSamplingSettings.Percentage.Value,
                    excludedTypes);

            // Build must run after every Use call; processors added later would not take part.
            telemetryProcessorChainBuilder
                .Build();

            var logger = app.ApplicationServices
                .GetService<ILoggerFactory>()
                !.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);

            logger.LogInformation("Sampling enabled: " + appInsightsSamplingSettings.ToJson());
        }

        return app;
    }
}

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }

    public string[]? ExcludedTypes { get; set; }

    // array of category names (ex. Oblatix.ManicTime.Server.AppInsights.AppInsightsConfigurationExtensions)
    // used to bypass sampling for log level even when excluding sampling for the selected level
    public string[]? ExcludedCategories { get; set; }

    // log severity level which will bypass sampling
    public Microsoft.ApplicationInsights.DataContracts.SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
