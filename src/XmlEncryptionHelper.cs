/*
 * Encrypts and decrypts XElements with AES, using one process-wide key and IV held in static
 * delegates. SetKey and SetIv must both run before EncryptXml or DecryptXml, which otherwise throw
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryptionHelper
{
    private static Func<byte[]>? _keyFunction;
    private static Func<byte[]>? _ivFunction;

    internal static void SetKey(byte[] key)
    {
        // The lambda captures the array reference, so later changes to the caller's array are seen
        // here.
        _keyFunction = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _ivFunction = () => iv;
    }

    public static byte[] EncryptXml(XElement element)
    {
        if (_keyFunction == null || _ivFunction == null)
        {
            throw new InvalidOperationException("Key or iv is not set");
        }

        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor(_keyFunction.Invoke(), _ivFunction.Invoke());
        using var ms = new MemoryStream();
        using var cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
        element.Save(cryptoStream);
        // This writes the final padded block; without it the ciphertext would be incomplete.
        cryptoStream.FlushFinalBlock();

        ms.Position = 0;
        return ms.ToArray();
    }

    public static XElement DecryptXml(byte[] data)
    {
        if (_keyFunction == null || _ivFunction == null)
        {
            throw new InvalidOperationException("Key or iv is not set");
        }

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(_keyFunction.Invoke(), _ivFunction.Invoke());
        using var ms = new MemoryStream();
        // Decryption also runs in write mode: ciphertext goes in, plaintext collects in ms, and ms
        // is rewound before XElement.Load reads it.
        using var cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
        cryptoStream.Write(data);
        cryptoStream.FlushFinalBlock();

        ms.Position = 0;
        return XElement.Load(ms);
    }
}
