using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>
/// On when the setting "multitenancy.enabled" is true.
/// </summary>
public class MultitenancySettings(GlobalAppSettings settings) : IMultitenancySettings
{
    public bool Enabled => settings.GetSnapshot().Get<bool?>("multitenancy.enabled") ?? false;
}
