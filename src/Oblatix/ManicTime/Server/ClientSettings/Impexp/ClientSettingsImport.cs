/*
 * Reads the global client settings from their serialized JSON form.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings.Impexp;

public static class ClientSettingsImport
{
    /// <summary>
    /// A null or empty Global gives defaults with an empty Licensing object; the JSON text "null"
    /// gives null.
    /// </summary>
    public static ClientSettingsGlobalDto? DeserializeGlobal(this ServerClientSettingsDto clientSettings) =>
        string.IsNullOrEmpty(clientSettings.Global)
            ? new ClientSettingsGlobalDto()
            : JsonConvert.DeserializeObject<ClientSettingsGlobalDto>(clientSettings.Global);
}
