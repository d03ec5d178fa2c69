/*
 * Builds EntityValues for legacy folders, groups, group lists and activities from their resource
 * objects. References to other resources are looked up by resource id in dictionaries of Change
 * and replaced with that Change's EntityId. Each result comes from
 * EntityValues.CreateNonNullValues, which receives pairs whose values may be null. Groups and
 * activities also include the pairs parsed from their XML text data by LegacyEntityTextDataHelper.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
namespace Oblatix.ManicTime.Server.LegacyTimelines;
public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>("name", folder.DisplayName), new KeyValuePair<string, object?>("color", folder.Color), new KeyValuePair<string, object?>("key", folder.DisplayKey));
    }
    /// <summary>
    /// The folders dictionary must contain group.FolderId when it is set, or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // DisplayName is added only when no parsed pair is a "name" with a value. A non-null name
        // from text data takes precedence over it.
        if (values.All(a => a.Key != "name" || a.Value == null))
        {
            values = values.Append(new KeyValuePair<string, object?>("name", group.DisplayName)).ToArray();
        }
        return EntityValues.CreateNonNullValues(values.Append(new KeyValuePair<string, object?>("color", group.Color)).Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor)).Append(new KeyValuePair<string, object?>("icon16", group.Icon16)).Append(new KeyValuePair<string, object?>("icon32", group.Icon32)).Append(new KeyValuePair<string, object?>("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : null)).Append(new KeyValuePair<string, object?>("key", group.DisplayKey)).ToArray());
    }
    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        // Every id in GroupIds must be a key in groups. The order of the EntityIds follows
        // GroupIds.
        return EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>("color", groupList.Color), new KeyValuePair<string, object?>("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray()));
    }
    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // When CreateValidOrNull gives no interval for the start and end times, no values are
        // built and the caller gets null.
        var interval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (interval == null)
        {
            return null;
        }
        // Parsed text data pairs come first, and the interval field comes last. The name value is
        // null when setName is false, and a set GroupId or GroupListId must exist in its
        // dictionary.
        return EntityValues.CreateNonNullValues(LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData).Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null)).Append(new KeyValuePair<string, object?>("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : null)).Append(new KeyValuePair<string, object?>("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null)).Append(new KeyValuePair<string, object?>("isActive", activity.IsActive)).Append(interval.CreateFieldValue()).ToArray());
    }
}
