using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
    private Task<ServerDbContext> CreateContextAsync() => Task.FromResult(new ServerDbContext(_globalAppSettings));

    /// <summary>
    /// Users not deleted; with activeOnly only the active ones, which take the licence's seats.
    /// </summary>
    private async Task<int> GetUserCountAsync(bool activeOnly, CancellationToken cancellationToken) =>
        await _userDatabase.GetAllAsync(!activeOnly, cancellationToken).CountAsync(cancellationToken).ConfigureAwait(false);

    private Task UpdateAsync(ServerUser user, CancellationToken cancellationToken) => _userDatabase.SaveAsync(user, cancellationToken);

    /// <summary>
    /// Locks the user with a new lock secret and gives it a new password reset secret, both
    /// encrypted; the reset secret is dated now.
    /// </summary>
    private async Task GenerateNewLockSecretsAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user == null)
        {
            return;
        }

        user.LockSecret = TripleDesCipher.Encrypt(_tokenGenerator.Generate());
        user.PasswordResetSecret = TripleDesCipher.Encrypt(_tokenGenerator.Generate());
        user.PasswordResetDate = Clock.System.DateTimeNow();
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task UnassignAssignedTagsAsync(int userId, CancellationToken cancellationToken)
    {
        using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
        assignmentUpdater.DeleteRange(a => a.UserId == userId);
        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The first of oldName-1, oldName-2, ... that no stored user holds in the given property.
    /// </summary>
    private async Task<string> FindNewUsernameAsync(string oldName, Func<ServerUser, string> property, CancellationToken cancellationToken)
    {
        var taken = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Select(property).ToHashSet();
        var index = 1;
        while (taken.Contains($"{oldName}-{index}"))
        {
            index++;
        }

        return $"{oldName}-{index}";
    }
}
