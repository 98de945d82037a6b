namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Supplies the key for the WebCat categorization service; null means no key.
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetApiKeyAsync();
}
