/*
 * Builds and caches a token from the earliest update time among database metadata entries stored
 * under the WebCatConversionCountAppId name. The date part of that time becomes a day number, and
 * its bytes are signed with HMAC-SHA256 under a fixed key. The token is the Base64 of those bytes
 * and the Base64 signature, joined by a dot.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

internal class DocumentVersionToken
{
    private readonly DocumentDatabase _database;
    private string? _appId;
    private bool _appIdExists;
    private string _key;

    public DocumentVersionToken(DocumentDatabase database)
    {
        _database = database;
        CreateKey();
    }

    private void CreateKey()
    {
        _key = "010a2bc7b0c74dcaa93d5a2508ba09c7";
    }

    public async Task<string?> GetVersionTokenAsync()
    {
        // The result is computed once per instance, including a null result, and later calls
        // return the cached value without querying the database again.
        if (_appIdExists)
        {
            return _appId;
        }

        var metadata = await _database.GetMetadataAsync("WebCatConversionCountAppId", DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false);

        var firstUpdatedUtcTime = metadata.MinBy(m => m.UpdatedUtcTime)?.UpdatedUtcTime;
        DateOnly? date = firstUpdatedUtcTime.HasValue ? DateOnly.FromDateTime(firstUpdatedUtcTime.Value) : null;
        if (date is not null)
        {
            var dayNumberBytes = BitConverter.GetBytes(date.Value.DayNumber);
            _appId = CreateAppId(dayNumberBytes);
        }
        else
        {
            _appId = null;
        }

        _appIdExists = true;
        return _appId;
    }

    private string CreateAppId(byte[] appId)
    {
        using var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes(_key));
        var hash = hmacsha256.ComputeHash(appId);
        return Convert.ToBase64String(appId) + '.' + Convert.ToBase64String(hash);
    }
}
