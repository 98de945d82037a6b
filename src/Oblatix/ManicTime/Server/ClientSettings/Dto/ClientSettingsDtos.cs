namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The server's client settings; Global holds the serialized global dynamic settings.
/// </summary>
public record ServerClientSettingsDto(string? Global);

public class ClientSettingsGlobalDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; } = new();
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// The tracker settings file that the setup API hands out.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }
    public string? _override { get; set; }
}
