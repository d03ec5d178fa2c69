namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// One row of a timeline's change log: an entity (Activity, Group, GroupList, Folder) and its values.
/// </summary>
public record Change(string EntityType, int EntityId, EntityValues Values);
