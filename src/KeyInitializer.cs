using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Makes the self-signed certificate of <see cref="ClientSettings2" /> from its RSA key: the
/// certificate goes into Certificate and its private key into CertificateKey.
/// </summary>
internal static class KeyInitializer
{
    public static void InitSelfSignedCert(ClientSettings2 settings)
    {
        var request = new CertificateRequest("CN=localhost", settings.KeyProvider, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        settings.Certificate = certificate.Export(X509ContentType.Cert);
        settings.CertificateKey = settings.KeyProvider.ExportPkcs8PrivateKey();
    }
}
