/*
 * Reads and writes server user rows through Entity Framework Core. Each call opens its own
 * ServerDbContext from the global settings and disposes it when the call or enumeration ends, so
 * no entity stays tracked between calls. Reads use AsNoTracking and return detached objects.
 * Writes go one of three ways: UpdateAsync loads and changes a tracked row, SaveAsync attaches a
 * new ServerUser built from the caller's, and DeleteAsync deletes by query. AddAsync and LockAsync
 * build a user and store it through SaveAsync, and LockAsync first finds the user by the
 * case-insensitive name lookup. TokenGenerator supplies the secret that LockAsync encrypts.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser?> GetAsync(string username, CancellationToken cancellationToken);

    Task<ServerUser?> GetAsync(int userId, CancellationToken cancellationToken);

    Task<ServerUser?> GetByGloballyUniqueIdAsync(string objectGuid, CancellationToken cancellationToken);

    /// <summary>
    /// Users not deleted; inactive ones only with includeInactive.
    /// </summary>
    IAsyncEnumerable<ServerUser> GetAllAsync(bool includeInactive, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every user not deleted, active or not.
    /// </summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllDeletedUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<int> AddAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task UpdateAsync(int userId, UserUpdate update, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts a user whose UserId is 0, else writes over the stored row.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Gives the user a new encrypted lock secret; it stays locked until unlocked with it.
    /// </summary>
    Task<ServerUser?> LockAsync(string username, CancellationToken cancellationToken);
}

public class UserDatabase(GlobalAppSettings settings, TokenGenerator tokenGenerator) : IUserDatabase
{
    /// <summary>
    /// Each non-null query field adds a Where, and the filters combine with AND.
    /// UserDatabaseQuery.All adds none, so it also returns deleted and inactive users. An empty
    /// UserIds array is not null, so its Contains filter matches nothing and the result is empty.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        var users = context.Users.AsNoTracking();
        if (query.UserType != null)
        {
            users = users.Where(u => u.UserType == query.UserType);
        }

        if (query.UserKey != null)
        {
            users = users.Where(u => u.UserKey == query.UserKey);
        }

        if (query.UserIds != null)
        {
            users = users.Where(u => query.UserIds.Contains(u.UserId));
        }

        return await users.ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<ServerUser?> GetAsync(string username, CancellationToken cancellationToken) =>
        FirstAsync(u => EF.Functions.Collate(u.Username, "NOCASE") == username, cancellationToken);

    public Task<ServerUser?> GetAsync(int userId, CancellationToken cancellationToken) =>
        FirstAsync(u => u.UserId == userId, cancellationToken);

    public Task<ServerUser?> GetByGloballyUniqueIdAsync(string objectGuid, CancellationToken cancellationToken) =>
        FirstAsync(u => u.ObjectGuid == objectGuid, cancellationToken);

    /// <summary>
    /// Streams rows as they are read. The context stays open until the enumeration finishes or is
    /// disposed, because the await using sits inside the iterator. EnumeratorCancellation lets a
    /// token given through WithCancellation reach this method.
    /// </summary>
    public async IAsyncEnumerable<ServerUser> GetAllAsync(bool includeInactive,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var context = new ServerDbContext(settings);
        // Deleted users are always left out; inactive ones are left out only when includeInactive
        // is false.
        var users = context.Users.AsNoTracking().Where(u => !u.IsDeleted && (includeInactive || !u.IsInactive));
        await foreach (var user in users.AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            yield return user;
        }
    }

    /// <summary>
    /// Buffers the streamed rows with includeInactive true. AsTask turns the ValueTask from
    /// ToArrayAsync into the Task the interface returns.
    /// </summary>
    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAllAsync(true, cancellationToken).ToArrayAsync(cancellationToken).AsTask();

    public async Task<ServerUser[]> GetAllDeletedUsersAsync(CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        return await context.Users.AsNoTracking().Where(u => u.IsDeleted).ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With no ids, params gives an empty array, which yields no users rather than all of them.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<int> AddAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // DisplayName is taken only when the source is itself a ServerUser; for any other source
        // it is passed as null.
        var user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username,
            (userSource as ServerUser)?.DisplayName, userSource.Email, null, null, null, null, 0, null);
        user.ObjectGuid = userSource.ObjectGuid;
        user.ObjectSid = userSource.ObjectSid;
        // Returns the UserId of the saved copy, which is the one EF writes to, not of the local
        // user object.
        return (await SaveAsync(user, cancellationToken).ConfigureAwait(false)).UserId;
    }

    public async Task UpdateAsync(int userId, UserUpdate update, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        // SingleAsync throws InvalidOperationException when no row has the id. The entity is
        // tracked, so the values ApplyTo changes are detected and written by SaveChangesAsync.
        var user = await context.Users.SingleAsync(u => u.UserId == userId, cancellationToken).ConfigureAwait(false);
        update.ApplyTo(user);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's object is not attached. A new ServerUser made from it is added or updated, and
    /// that instance is returned, so values EF sets during the save show there. Update marks every
    /// column modified, so the stored row takes all the given values.
    /// </summary>
    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        var saved = new ServerUser(user);
        if (saved.UserId == 0)
        {
            context.Users.Add(saved);
        }
        else
        {
            context.Users.Update(saved);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return saved;
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        // ExecuteDeleteAsync runs a DELETE in the database without loading the row. An id with no
        // row deletes nothing, and the row is removed rather than flagged with IsDeleted.
        await context.Users.Where(u => u.UserId == userId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> LockAsync(string username, CancellationToken cancellationToken)
    {
        // Returns null without saving when no user has the name. Otherwise the stored user is
        // saved again with a new LockSecret: a TokenGenerator token encrypted by TripleDesCipher,
        // whose key and IV CryptoSetup sets up at process start.
        var user = await GetAsync(username, cancellationToken).ConfigureAwait(false);
        return user == null
            ? null
            : await SaveAsync(new ServerUser(user) { LockSecret = TripleDesCipher.Encrypt(tokenGenerator.Generate()) }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared single-row lookup. The fresh context and AsNoTracking keep the result detached, and
    /// null comes back when nothing matches.
    /// </summary>
    private async Task<ServerUser?> FirstAsync(System.Linq.Expressions.Expression<Func<ServerUser, bool>> predicate,
        CancellationToken cancellationToken)
    {
        await using var context = new ServerDbContext(settings);
        return await context.Users.AsNoTracking().FirstOrDefaultAsync(predicate, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Hashes passwords (salted PBKDF2, the framework's identity format) and checks them.
/// </summary>
public class PasswordHasher
{
    /// <summary>
    /// Both calls below pass null! as the user argument, so the result depends only on the hash and
    /// password strings.
    /// </summary>
    private readonly Microsoft.AspNetCore.Identity.PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null!, password);

    /// <summary>
    /// Success and SuccessRehashNeeded both count as a match; only Failed gives false.
    /// </summary>
    public bool VerifyHashedPassword(string hash, string password) =>
        _hasher.VerifyHashedPassword(null!, hash, password) != Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed;
}

/// <summary>
/// Random tokens for secrets, 256 bits as hex.
/// </summary>
public class TokenGenerator
{
    /// <summary>
    /// 32 bytes from the cryptographic random generator give 64 uppercase hex characters.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
