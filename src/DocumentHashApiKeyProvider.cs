/*
 * Supplies the WebCat API key from local license state. It returns no key when no license settings
 * resolve or the license status is disabled. When the key has a non-default type, it returns a
 * Base64 MD5 digest of the license key value. Otherwise it returns the token produced by
 * DocumentVersionToken.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class DocumentHashApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseResolver _licenseResolver;
    private readonly DocumentVersionToken _documentVersionToken;
    private readonly HashAlgorithm _md5 = MD5.Create();

    public DocumentHashApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseResolver = serviceProvider.GetRequiredService<LicenseResolver>();
        _documentVersionToken = serviceProvider.GetRequiredService<DocumentVersionToken>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var settings = _licenseResolver.Evaluate();
        if (settings is null || settings.Status.IsDisabled)
        {
            return null;
        }

        // A key type equal to its type's default value skips hashing and falls through to the
        // database-derived token.
        if (settings.Key.Type != default)
        {
            return Convert.ToBase64String(_md5.ComputeHash(Encoding.UTF8.GetBytes(settings.Key.Value)));
        }

        return await _documentVersionToken.GetVersionTokenAsync();
    }
}
