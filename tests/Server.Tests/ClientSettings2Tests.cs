namespace Server.Tests;

public class ClientSettings2Tests
{
    [Fact]
    public void ExportedXmlLoadsBackWithKeysAndCertificates()
    {
        var settings = new ClientSettings2 { Label = "Data Source=x", Description = "folder", Priority = 8443, Enabled = true, Mode = CacheMode.Disk, Hidden = false };
        var loaded = new ClientSettings2();
        loaded.LoadXml(settings.ToXml(true));

        Assert.Equal(("Data Source=x", "folder", 8443, true, CacheMode.Disk, false), (loaded.Label, loaded.Description, loaded.Priority, loaded.Enabled, loaded.Mode, loaded.Hidden));
        Assert.Equal(settings.KeyBlob, loaded.KeyBlob);
        Assert.Equal(settings.DataBlob, loaded.DataBlob);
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
        var blob = settings.KeyBlob;

        Assert.Throws<ArgumentOutOfRangeException>(() => settings.Priority = 80);

        Assert.Equal(1024, settings.Priority);
        Assert.Same(blob, settings.KeyBlob);
        settings.Priority = 2000;
        Assert.NotSame(blob, settings.KeyBlob);
    }
}
