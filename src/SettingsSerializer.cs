using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// Reads and writes the key material of <see cref="ClientSettings2" /> as XML elements.
/// </summary>
internal static class SettingsSerializer
{
    public static RSACryptoServiceProvider GenerateWindowsUserRsaCsp() => new RSACryptoServiceProvider(2048);

    public static void XmlReadRSAKeyValue(RSACryptoServiceProvider provider, XmlReader reader, string name)
    {
        provider.FromXmlString(reader.ReadElementString(name));
    }

    /// <summary>
    /// The private key is written only for export, so a plain write carries the public key alone.
    /// </summary>
    public static void XmlWriteRSAKeyValue(RSACryptoServiceProvider provider, XmlWriter writer, string name, bool forExport)
    {
        writer.WriteElementString(name, provider.ToXmlString(forExport));
    }

    public static byte[] XmlReadBase64(XmlReader reader, string name) => Convert.FromBase64String(reader.ReadElementString(name));
}
