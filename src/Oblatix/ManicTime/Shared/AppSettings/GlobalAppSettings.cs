using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A scope of stored settings, such as Global or User 5.
/// </summary>
public record SettingsScope(string Type, string? Id = null)
{
    public static readonly SettingsScope Global = new("Global");

    public string FileName => (Id == null ? Type : Type + "." + Id) + ".json";
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads a value by its dotted path, e.g. "automaticCategoryAssignment.apiKey": stored values
    /// first, then the start-up values.
    /// </summary>
    T? Get<T>(string path);
}

/// <summary>
/// Start-up values (data folder, logs folder, authentication type, URL) come from the command line
/// or configuration; scoped values are kept as JSON files in the data folder and change only
/// through an updater's CommitAsync, which tells the subscribers.
/// </summary>
public class GlobalAppSettings
{
    private readonly IConfiguration _startupValues;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly object _syncRoot = new();
    private readonly Dictionary<SettingsScope, JObject> _values = new();
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

    public GlobalAppSettings(IConfiguration startupValues)
    {
        _startupValues = startupValues;
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope(null, false);

    /// <summary>
    /// The global scope of this server; with reload the stored values are read again from disk.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string? tenantId, bool reload)
    {
        lock (_syncRoot)
        {
            if (reload)
            {
                _values.Remove(SettingsScope.Global);
            }

            return new Snapshot(_startupValues, Load(SettingsScope.Global));
        }
    }

    public Task<Updater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(new[] { SettingsScope.Global }, cancellationToken);

    /// <summary>
    /// Only one updater is open at a time; it holds the lock until it is disposed.
    /// </summary>
    public async Task<Updater> GetUpdaterAsync(IEnumerable<SettingsScope> scopes, CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_syncRoot)
        {
            return new Updater(this, scopes.ToDictionary(s => s, s => (JObject)Load(s).DeepClone()));
        }
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_syncRoot)
        {
            _subscribers.Add(onChanged);
        }

        return new Subscription(() =>
        {
            lock (_syncRoot)
            {
                _subscribers.Remove(onChanged);
            }
        });
    }

    private string GetPath(SettingsScope scope) =>
        Path.Combine(new Snapshot(_startupValues, new JObject()).DataDir(), "Settings", scope.FileName);

    private JObject Load(SettingsScope scope)
    {
        if (!_values.TryGetValue(scope, out var values))
        {
            var path = GetPath(scope);
            values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            _values[scope] = values;
        }

        return values;
    }

    private async Task CommitAsync(Dictionary<SettingsScope, JObject> changes, CancellationToken cancellationToken)
    {
        foreach (var (scope, values) in changes)
        {
            var path = GetPath(scope);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, values.ToString(), cancellationToken).ConfigureAwait(false);
        }

        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_syncRoot)
        {
            foreach (var (scope, values) in changes)
            {
                _values[scope] = (JObject)values.DeepClone();
            }

            subscribers = _subscribers.ToArray();
        }

        var snapshot = GetSnapshot();
        foreach (var subscriber in subscribers)
        {
            subscriber(snapshot);
        }
    }

    private class Snapshot(IConfiguration startupValues, JObject values) : IGlobalAppSettingsSnapshot
    {
        public T? Get<T>(string path)
        {
            var token = values.SelectToken(path);
            if (token != null)
            {
                return token.ToObject<T>();
            }

            var section = startupValues.GetSection(path.Replace('.', ':'));
            return section.Exists() ? section.Get<T>() : default;
        }
    }

    private class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }

    /// <summary>
    /// Changes stay in the updater until CommitAsync; disposing it releases the lock.
    /// </summary>
    public class Updater : IGlobalAppSettingsSnapshot, IDisposable
    {
        private readonly GlobalAppSettings _owner;
        private readonly Dictionary<SettingsScope, JObject> _values;
        private bool _disposed;

        internal Updater(GlobalAppSettings owner, Dictionary<SettingsScope, JObject> values)
        {
            _owner = owner;
            _values = values;
        }

        private JObject First => _values.Values.First();

        public T? Get<T>(string path) => new Snapshot(_owner._startupValues, First).Get<T>(path);

        public void Set(string rootKey, object? value) => First[rootKey] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

        public IEnumerable<string> GetAllRootKeys() => _values.Values.SelectMany(v => v.Properties()).Select(p => p.Name).Distinct().ToArray();

        public void Delete(string rootKey)
        {
            foreach (var values in _values.Values)
            {
                values.Remove(rootKey);
            }
        }

        public Task CommitAsync(CancellationToken cancellationToken = default) => _owner.CommitAsync(_values, cancellationToken);

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _owner._updateLock.Release();
            }
        }
    }
}
