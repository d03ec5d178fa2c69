/*
 * Stores the list of custom work time items in global app settings under one key. It also adds a
 * list helper that removes several items at once.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public enum UserRestriction
{
    All,
    Users
}

public record UserScope(UserRestriction UserRestriction, int[] UserIds);

/// <summary>
/// Work time that differs from the default for the users in its scope.
/// </summary>
public record CustomWorkTimeItem(UserScope UserScope);

public static class CustomWorkTimeSettingsExtensions
{
    private const string RootKey = "WorkTimeCustomWorkTime";

    /// <summary>
    /// A missing or null setting gives a new empty list, so callers can add to or remove from the
    /// result without a null check.
    /// </summary>
    public static List<CustomWorkTimeItem> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<List<CustomWorkTimeItem>>(RootKey) ?? new List<CustomWorkTimeItem>();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater settings, List<CustomWorkTimeItem> items) => settings.Set(RootKey, items);

    /// <summary>
    /// Each item removes only the first element equal to it, and an item that is not in the list is
    /// skipped. For CustomWorkTimeItem, equality goes through UserScope, whose UserIds array
    /// compares by reference.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            list.Remove(item);
        }
    }
}
