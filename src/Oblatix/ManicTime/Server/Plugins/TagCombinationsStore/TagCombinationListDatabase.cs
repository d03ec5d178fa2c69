using Oblatix.ManicTime.Server.Core.Database;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists of the tenant in TagCombinationLists.
/// </summary>
public class TagCombinationListDatabase(ManicTimeDbConnection db)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => db.ExecuteAsync("DELETE FROM TagCombinationLists", cancellationToken);
}
