using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings read at one moment: stored values by root key, and the program's configuration.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    IConfiguration Configuration { get; }

    int CurrentYear { get; }

    T Get<T>(string rootKey);
}

/// <summary>
/// Changes made here are written only by CommitAsync; disposing without it writes nothing.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    IEnumerable<string> GetAllRootKeys();

    void Set<T>(string rootKey, T value);

    void Delete(string rootKey, DeleteOptions options);

    Task CommitAsync(CancellationToken cancellationToken = default);
}
