/*
 * Serves the WebCat API key from global app settings. The key is cached and reread only after a
 * settings change notification marks the cache stale. The read path and the change callback lock
 * the same object, so a change arriving during a read waits, then sets the flag again, and the
 * next call rereads.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly object _syncRoot = new();
    private readonly IDisposable _appSettingsSubscription;

    /// <summary>
    /// Starts as true so the first call reads the key from settings.
    /// </summary>
    private bool _refreshApiKey = true;
    private string? _apiKey = null;

    public CloudWebCatApiKeyProvider(
        GlobalAppSettings appSettings,
        ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var previousApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");

                // Only a changed value is logged, so rereads caused by unrelated settings changes
                // stay quiet. An empty string is reported as not set.
                if (_apiKey != previousApiKey)
                {
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot _)
    {
        lock (_syncRoot)
        {
#pragma warning disable S2696
#pragma warning disable CA1864
            _refreshApiKey = true;
#pragma warning restore CA1864
#pragma warning restore S2696
        }
    }
}
