/*
 * Snapshots read the global scope synchronously by blocking on the database query, while updaters
 * load asynchronously. The returned Settings object keeps the loaded values in memory and records
 * which root keys were set or deleted. Only those keys are written when CommitAsync is called.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings stored as JSON per scope and root key in the Settings table. A snapshot over several
/// scopes lets later scopes override earlier ones; an updater writes to its last scope.
/// </summary>
public class GlobalAppSettings
{
    private readonly ManicTimeDbConnection _db;
    private readonly IConfiguration _configuration;

    public GlobalAppSettings(ManicTimeDbConnection db, IConfiguration configuration)
    {
        _db = db;
        _configuration = configuration;
    }

    public IGlobalAppSettingsSnapshot Get() => GetSnapshotForGlobalScope();

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope();

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope()
    {
        // Blocks the calling thread until the query finishes, and the query cannot be cancelled.
        return LoadAsync(new[] { SettingsScope.Global }, CancellationToken.None).GetAwaiter().GetResult();
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
    {
        return GetUpdaterAsync(new[] { SettingsScope.Global }, null, cancellationToken);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default)
    {
        // The parameterless overload targets the Tenant scope, not the Global one.
        return GetUpdaterAsync(new[] { SettingsScope.Tenant }, null, cancellationToken);
    }

    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, string tenantId, CancellationToken cancellationToken)
    {
        return await LoadAsync(scopes, cancellationToken);
    }

    private async Task<Settings> LoadAsync(SettingsScope[] scopes, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string>();
        foreach (var scope in scopes)
        {
            var rows = await _db.QueryAsync("SELECT RootKey, Value FROM Settings WHERE ScopeType = @type AND ScopeId = @id",
                r => (Key: r.GetString(0), Value: r.GetString(1)), cancellationToken, ("@type", scope.Type), ("@id", scope.Id));
            foreach (var row in rows)
            {
                values[row.Key] = row.Value;
            }
        }
        // Example: with scopes Global then User 42, a "ClientSettings" key stored in both yields
        // User 42's value, and commits go to User 42. An empty scopes array throws here.
        return new Settings(this, scopes[^1], values);
    }

    private sealed class Settings(GlobalAppSettings owner, SettingsScope target, Dictionary<string, string> values) : IGlobalAppSettingsUpdater
    {
        private readonly HashSet<string> _changed = new();

        public IConfiguration Configuration => owner._configuration;

        /// <summary>
        /// Read from the local clock on every access.
        /// </summary>
        public int CurrentYear => DateTime.Now.Year;

        public T Get<T>(string rootKey)
        {
            // A missing or deleted key gives default(T).
            return values.TryGetValue(rootKey, out var json) && json != null ? JsonConvert.DeserializeObject<T>(json) : default;
        }

        /// <summary>
        /// The keys are copied to an array, so callers such as UserService can call Delete while
        /// iterating. Deleted keys are left out.
        /// </summary>
        public IEnumerable<string> GetAllRootKeys() => values.Where(v => v.Value != null).Select(v => v.Key).ToArray();

        public void Set<T>(string rootKey, T value)
        {
            values[rootKey] = JsonConvert.SerializeObject(value);
            _changed.Add(rootKey);
        }

        public void Delete(string rootKey, DeleteOptions options)
        {
            // Null marks the key for a DELETE at commit instead of an insert.
            values[rootKey] = null;
            _changed.Add(rootKey);
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            foreach (var key in _changed)
            {
                // Only changed keys are written, each as a DELETE or as a MySQL insert-or-update
                // in the target scope. _changed is then cleared, so a second commit writes nothing
                // more.
                var sql = values[key] == null
                    ? "DELETE FROM Settings WHERE ScopeType = @type AND ScopeId = @id AND RootKey = @key"
                    : "INSERT INTO Settings (ScopeType, ScopeId, RootKey, Value) VALUES (@type, @id, @key, @value) ON DUPLICATE KEY UPDATE Value = @value";
                await owner._db.ExecuteAsync(sql, cancellationToken, ("@type", target.Type), ("@id", target.Id), ("@key", key), ("@value", values[key]));
            }
            _changed.Clear();
        }

        /// <summary>
        /// Holds no resources, so uncommitted changes are dropped along with the object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
