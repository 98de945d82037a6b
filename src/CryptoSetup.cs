#nullable enable

using System;
using System.Linq;

internal static class CryptoSetup
{
    /// <summary>
    /// Initializes the encryption key.
    /// </summary>
    internal static void InitializeKey()
    {
        var key = "TRIPLE_DES_KEY_PLACEHOLDER";
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetKey(Convert.FromBase64String("XML_ENCRYPTION_KEY_BASE64_PLACEHOLDER"));
    }

    /// <summary>
    /// Initializes the initialization vector.
    /// </summary>
    internal static void InitializeIv()
    {
        var iv = "TRIPLE_DES_IV_PLACEHOLDER";
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetIv(Convert.FromBase64String("XML_ENCRYPTION_IV_BASE64_PLACEHOLDER"));
    }
}
