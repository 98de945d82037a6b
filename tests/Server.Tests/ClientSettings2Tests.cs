/*
 * Checks that ClientSettings2 survives an XML round trip with its keys and certificates, refuses
 * unknown elements, and keeps its state when a port is out of range.
 */
namespace Server.Tests;

public class ClientSettings2Tests
{
    [Fact]
    public void ExportedXmlLoadsBackWithKeysAndCertificates()
    {
        var settings = new ClientSettings2 { ConnectionString = "Data Source=x", DataFolder = "folder", ListenPort = 8443, EnableAnonymization = true, Mode = CacheMode.Disk, UseSslCertificate = false };
        var loaded = new ClientSettings2();
        // Passing true exports the private RSA key too, which the D comparison below needs.
        loaded.LoadXml(settings.ToXml(true));

        Assert.Equal(("Data Source=x", "folder", 8443, true, CacheMode.Disk, false), (loaded.ConnectionString, loaded.DataFolder, loaded.ListenPort, loaded.EnableAnonymization, loaded.Mode, loaded.UseSslCertificate));
        Assert.Equal(settings.Certificate, loaded.Certificate);
        Assert.Equal(settings.CertificateKey, loaded.CertificateKey);
        Assert.Equal(settings.KeyProvider.ExportParameters(true).D, loaded.KeyProvider.ExportParameters(true).D);
    }

    [Fact]
    public void UnknownElementStopsTheLoad()
    {
        Assert.Throws<InvalidOperationException>(() => new ClientSettings2().LoadXml("<configuration><_other>1</_other></configuration>"));
    }

    [Fact]
    public void PortOutsideRangeIsRefusedAndKeepsTheBlobs()
    {
        var settings = new ClientSettings2();
        var blob = settings.Certificate;

        // A refused port leaves the default 1024 and the same certificate blob in place. Only an
        // accepted port, such as 2000, replaces the blob.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.ListenPort = 80);

        Assert.Equal(1024, settings.ListenPort);
        Assert.Same(blob, settings.Certificate);
        settings.ListenPort = 2000;
        Assert.NotSame(blob, settings.Certificate);
    }
}
