/*
 * Telemetry processor that sets SamplingPercentage to 100 on items matching a minimum trace
 * severity or a configured category prefix. It then forwards every item to the next processor. In
 * the configuration extension it is chained ahead of UseSampling, and only when at least one
 * exclusion setting is present.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories,
        SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        // Items that cannot carry a sampling percentage pass through unchanged.
        if (telemetry is ISupportSampling supportSampling)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSampling.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel is not null && telemetry is TraceTelemetry trace)
        {
            // Example: with Warning as the minimum, Warning, Error and Critical traces match while
            // Information does not; non-trace telemetry never matches here.
            return trace.SeverityLevel >= _excludedMinSeverityLevel;
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // The category comes from the item's CategoryName property; a null or empty list, or a
        // missing or blank name, gives no match.
        if (_excludedCategories?.Any() == true && telemetry is ISupportProperties { Properties: var properties } &&
            properties.TryGetValue("CategoryName", out var categoryName) && !string.IsNullOrWhiteSpace(categoryName))
        {
            // Matching is a case-insensitive prefix, so "Oblatix.ManicTime" also covers every
            // category beneath it.
            return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }
}
