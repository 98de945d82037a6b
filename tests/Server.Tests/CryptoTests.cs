/*
 * Checks that TripleDesCipher round-trips text once CryptoSetup has set its key and IV, that
 * DefaultValueProvider gives a non-empty value stable across instances, and that IsNullOrEmpty
 * accepts a null list.
 */
using Oblatix.ManicTime.Server;

namespace Server.Tests;

public class CryptoTests
{
    [Fact]
    public void TripleDesCipherRoundTripsOnceCryptoSetupHasRun()
    {
        // Both calls must run before Encrypt; Program makes the same calls at startup.
        CryptoSetup.InitializeKey();
        CryptoSetup.InitializeIv();

        var encrypted = TripleDesCipher.Encrypt("secret täxt");

        Assert.NotEqual("secret täxt", encrypted);
        Assert.Equal("secret täxt", TripleDesCipher.Decrypt(encrypted));
    }

    [Fact]
    public void DefaultValueProviderGivesTheSameValueEveryCall()
    {
        var provider = new DefaultValueProvider();

        Assert.Equal(provider.GetDefaultValue(), new DefaultValueProvider().GetDefaultValue());
        Assert.False(string.IsNullOrEmpty(provider.GetDefaultValue()));
    }

    [Fact]
    public void IsNullOrEmptyIsTrueOnlyForNullOrEmptyLists()
    {
        // Called as an extension method, so the null receiver reaches it instead of throwing.
        Assert.True(((List<int>)null!).IsNullOrEmpty());
        Assert.True(new List<int>().IsNullOrEmpty());
        Assert.False(new[] { 1 }.IsNullOrEmpty());
    }
}
