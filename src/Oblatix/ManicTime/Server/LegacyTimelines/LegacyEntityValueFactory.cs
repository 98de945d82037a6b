/*
 * Builds change-log entity values for legacy folder, group, group list and activity resources.
 * Each method gathers named pairs and passes them to EntityValues.CreateNonNullValues. References
 * to other resources are looked up, by resource id, in dictionaries of changes and replaced by
 * their entity ids. Those dictionaries must already hold every referenced id, or the indexer
 * throws KeyNotFoundException. Groups and activities also carry the values parsed from their XML
 * text data, placed ahead of the fixed fields.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues([
            KeyValuePair.Create<string, object?>("name", folder.DisplayName),
            KeyValuePair.Create<string, object?>("color", folder.Color),
            KeyValuePair.Create<string, object?>("key", folder.DisplayKey)
        ]);
    }

    public static EntityValues CreateGroup(
        GroupResource group,
        Dictionary<string, Change> folders
    )
    {
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

        // hack - name can be provided by client as null
        if (values.All(a => a.Key != "name" || a.Value is null))
        {
            values = values.Append(KeyValuePair.Create<string, object?>("name", group.DisplayName)).ToArray();
        }

        values = values
            .Append(KeyValuePair.Create<string, object?>("color", group.Color))
            .Append(KeyValuePair.Create<string, object?>("skipColor", group.SkipColor))
            .Append(KeyValuePair.Create<string, object?>("icon16", group.Icon16))
            .Append(KeyValuePair.Create<string, object?>("icon32", group.Icon32))
            .Append(KeyValuePair.Create<string, object?>(
                "folderId",
                group.FolderId is null
                    ? null
                    : folders[group.FolderId].EntityId
            ))
            .Append(KeyValuePair.Create<string, object?>("key", group.DisplayKey))
            .ToArray();

        return EntityValues.CreateNonNullValues(values);
    }

    public static EntityValues CreateGroupList(
        GroupListResource groupList,
        Dictionary<string, Change> groups
    )
    {
        return EntityValues.CreateNonNullValues([
            KeyValuePair.Create<string, object?>("color", groupList.Color),
            KeyValuePair.Create<string, object?>(
                "groupIds",
                groupList.GroupIds.Select(groupId => groups[groupId].EntityId).ToArray()
            )
        ]);
    }

    public static EntityValues? CreateActivity(
        ActivityResource activity,
        bool setName,
        Dictionary<string, Change> groups,
        Dictionary<string, Change> groupLists
    )
    {
        // When CreateValidOrNull returns null for the start and end times, no values are built and
        // the whole activity yields null.
        var activityTimeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (activityTimeInterval is null)
        {
            return null;
        }

        return EntityValues.CreateNonNullValues(LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(
                KeyValuePair.Create<string, object?>(
                    "name",
                    setName
                        ? activity.DisplayName
                        : null
                )
            )
            .Append(
                KeyValuePair.Create<string, object?>(
                    "groupId",
                    activity.GroupId is null
                        ? null
                        : groups[activity.GroupId].EntityId
                )
            )
            .Append(
                KeyValuePair.Create<string, object?>(
                    "groupListId",
                    activity.GroupListId is null
                        ? null
                        : groupLists[activity.GroupListId].EntityId
                )
            )
            .Append(KeyValuePair.Create<string, object?>("isActive", activity.IsActive))
            .Append(activityTimeInterval.CreateFieldValue())
            .ToArray()
        );
    }
}
