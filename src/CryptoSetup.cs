/*
 * Hands a fixed key and IV to TripleDesCipher and XmlEncryptionHelper; both methods must run
 * before TripleDesCipher.Encrypt or Decrypt, which throw InvalidOperationException until both
 * values are set.
 */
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
        var key = "TwobPt3atK5I7CN7rg6AXiJI";
        // Each char is cast to one byte, keeping only its low 8 bits, so this 24-character string
        // gives a 24-byte key.
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetKey(Convert.FromBase64String("mLeNkziJc8X18nOlbln1VBRZQz/rMdFDxGK7XW1jgQI="));
    }

    /// <summary>
    /// Initializes the initialization vector.
    /// </summary>
    internal static void InitializeIv()
    {
        var iv = "15qvV8zK";
        // The same per-char cast turns the 8 characters into an 8-byte IV.
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetIv(Convert.FromBase64String("aCN8YEFjohkefZCxJGEUXw=="));
    }
}
