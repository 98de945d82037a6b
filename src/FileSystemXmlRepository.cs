/*
 * Stores data protection key XML as AES-encrypted files in a DataProtectionKeys folder under the
 * configured data directory. StoreElement writes one file per friendly name, and GetAllElements
 * reads back every top-level .xml file. Both go through XmlEncryptionHelper, so its key and IV
 * must be set first. A file that fails to decrypt or parse is logged and deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

internal class FileSystemXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettings;
    private readonly ILogger _logger;

    public FileSystemXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot,
        ILoggerFactory loggerFactory)
    {
        _globalAppSettings = globalAppSettingsSnapshot;
        // Entries from this repository are logged under the ManicTimeAuthenticationModule category
        // rather than this class.
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dataProtectionKeysDirectoryInfo = GetDataProtectionKeysDirectoryInfo();
        // A missing folder just means no keys have been stored yet; StoreElement creates it.
        if (!dataProtectionKeysDirectoryInfo.Exists)
        {
            return Array.Empty<XElement>();
        }

        // Files that fail to load come back as null and are filtered out, so the result can hold
        // fewer elements than there are files.
        return dataProtectionKeysDirectoryInfo
            .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select(LoadDataProtectionKey)
            .Where(e => e != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element is null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only letters, digits, '_' and '-' are allowed, so the name cannot add separators or dots
        // to the file path; a null or empty name also throws.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(IsValidChar))
        {
            throw new InvalidOperationException("Key friendly name: " + friendlyName + " not valid.");
        }

        var dataProtectionKeysDirectoryInfo = GetDataProtectionKeysDirectoryInfo();

        // Create does nothing when the folder already exists.
        dataProtectionKeysDirectoryInfo.Create();

        var filePath = Path.Combine(dataProtectionKeysDirectoryInfo.FullName, friendlyName + ".xml");

        _logger.LogInformation("Storing Xml element for name: " + friendlyName + " in path: " + filePath);

        // An existing file with the same friendly name is overwritten.
        File.WriteAllBytes(filePath, XmlEncryptionHelper.EncryptXml(element));
    }

    private XElement? LoadDataProtectionKey(FileSystemInfo file)
    {
        var filePath = file.FullName;

        try
        {
            return XmlEncryptionHelper.DecryptXml(File.ReadAllBytes(filePath));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to load data protection key: {filePath}.", filePath);

            File.Delete(filePath);

            return null;
        }
    }

    private DirectoryInfo GetDataProtectionKeysDirectoryInfo()
    {
        return new DirectoryInfo(Path.Combine(_globalAppSettings.DataDir(), "DataProtectionKeys"));
    }

    private static bool IsValidChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-';
}
