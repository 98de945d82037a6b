#nullable enable

using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]>? TheKey;
    private static Func<byte[]>? TheIV;

    internal static void SetKey(byte[] key)
    {
        TheKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        TheIV = () => iv;
    }

    internal static string Encrypt(string textToEncrypt)
    {
        CheckKeys();
        using var tdes = TripleDES.Create();
        using var cTransform = tdes.CreateEncryptor(TheKey!(), TheIV!());
        var toEncryptArray = Encoding.UTF8.GetBytes(textToEncrypt);
        var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
        return Convert.ToBase64String(resultArray);
    }

    internal static string Decrypt(string textToDecrypt)
    {
        CheckKeys();
        using var tdes = TripleDES.Create();
        using var cTransform = tdes.CreateDecryptor(TheKey!(), TheIV!());
        var toEncryptArray = Convert.FromBase64String(textToDecrypt);
        var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
        return Encoding.UTF8.GetString(resultArray);
    }
    
    private static void CheckKeys()
    {
        if (TheKey == null || TheIV == null)
        {
            throw new InvalidOperationException("Did not call initialize.");
        }
    }
}
