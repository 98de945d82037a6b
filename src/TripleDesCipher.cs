/*
 * Encrypts UTF-8 strings with Triple DES into Base64 and reverses the process. The key and IV are
 * set once through SetKey and SetIv and kept in static fields shared by all callers. Each call
 * creates its own TripleDES instance with the library's default mode and padding (CBC, PKCS7). For
 * example, 5 bytes of text pad to one 8-byte block and encode as 12 Base64 characters.
 */
#nullable enable

using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]>? _keyFunction;
    private static Func<byte[]>? _ivFunction;

    internal static void SetKey(byte[] key)
    {
        // The closure returns the array the caller passed in, so later changes to that array
        // change the key used.
        _keyFunction = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _ivFunction = () => iv;
    }

    internal static string Encrypt(string textToEncrypt)
    {
        CheckKeys();
        using var tdes = TripleDES.Create();
        // The null-forgiving operators rely on CheckKeys having just confirmed that both functions
        // are set.
        using var cTransform = tdes.CreateEncryptor(_keyFunction!(), _ivFunction!());
        var toEncryptArray = Encoding.UTF8.GetBytes(textToEncrypt);
        var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
        return Convert.ToBase64String(resultArray);
    }

    internal static string Decrypt(string textToDecrypt)
    {
        CheckKeys();
        using var tdes = TripleDES.Create();
        using var cTransform = tdes.CreateDecryptor(_keyFunction!(), _ivFunction!());
        // Input that is not valid Base64 throws FormatException here, before any decryption is
        // tried.
        var toDecryptArray = Convert.FromBase64String(textToDecrypt);
        var resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
        return Encoding.UTF8.GetString(resultArray);
    }
    
    /// <summary>
    /// Throws when either SetKey or SetIv has not been called.
    /// </summary>
    private static void CheckKeys()
    {
        if (_keyFunction == null || _ivFunction == null)
        {
            throw new InvalidOperationException("Did not call initialize.");
        }
    }
}
