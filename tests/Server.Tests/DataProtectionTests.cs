/*
 * Checks the data-protection key store kept in the data folder. Protect and Unprotect round-trip,
 * and the key file on disk holds no plain key XML. Friendly names that could leave the folder are
 * refused, and a file that cannot be read back is removed.
 */
using System.Xml.Linq;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Tests;

public class DataProtectionTests
{
    [Fact]
    public void KeysAreKeptEncryptedInTheDataFolderAndProtectRoundTrips()
    {
        using var server = new TestServer();
        var services = new ServiceCollection();
        // The container from TestServer provides the repository that the data-protection services
        // store keys through.
        services.ConfigureDataProtection(server.Get<IContainer>());
        var protector = services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>().CreateProtector("test");

        var protectedText = protector.Protect("payload");

        Assert.Equal("payload", protector.Unprotect(protectedText));
        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(server.DataDir, "DataProtectionKeys"), "*.xml"));
        // The plain key element text is absent from the file, so the key was written encrypted.
        Assert.DoesNotContain("<key", File.ReadAllText(keyFile));
        Assert.Single(server.Get<FileSystemXmlRepository>().GetAllElements());
    }

    [Fact]
    public void InvalidFriendlyNameIsRefusedAndUnreadableKeyFileIsDeleted()
    {
        using var server = new TestServer();
        var repository = server.Get<FileSystemXmlRepository>();

        // A friendly name with a path part throws before anything is written.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../evil"));
        repository.StoreElement(new XElement("key", "one"), "good-key_1");
        var broken = Path.Combine(server.DataDir, "DataProtectionKeys", "broken.xml");
        File.WriteAllText(broken, "not encrypted");

        // The unreadable file is skipped and deleted while reading, so only the stored key is
        // returned.
        var element = Assert.Single(repository.GetAllElements());

        Assert.Equal("one", element.Value);
        Assert.False(File.Exists(broken));
    }
}
