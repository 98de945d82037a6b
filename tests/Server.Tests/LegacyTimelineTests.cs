/*
 * Checks the mapping between legacy timeline resources and change-log entity values.
 * LegacyEntityTextDataHelper turns activity and group extras into a TextData XML string and back
 * into camelCase key-value pairs, skipping empty, unknown and null input. LegacyEntityValueFactory
 * builds folder, group, group list and activity values. It leaves out null fields and replaces
 * legacy ids with entity ids from the given Change maps; an activity whose end is before its start
 * gives null. The last test checks that two data-moving resources take their fields from their
 * source.
 */
using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Server.Tests;

public class LegacyTimelineTests
{
    /// <summary>
    /// Tag is the schema these tests feed the helpers; an unknown schema name yields null instead.
    /// </summary>
    private static readonly string TagSchema = ChangeLogSchemas.Tag.Type.Name;

    private static KeyValuePair<string, object?> Value(string key, object value) => new(key, value);

    [Fact]
    public void TextDataGoesToValuesAndBack()
    {
        var other = new ExpandoObject();
        ((IDictionary<string, object?>)other)["billable"] = "true";
        // The extra billable value becomes a Billable element, written ahead of RelatedActivityId
        // and Notes.
        var text = LegacyEntityTextDataHelper.GetTextDataFromActivity(TagSchema, "Activity", 7, "a note", other);

        Assert.Equal("<TagActivityTextData><Billable>true</Billable><RelatedActivityId>7</RelatedActivityId>"
                     + "<Notes>a note</Notes></TagActivityTextData>", text);
        // A leading byte-order mark is tolerated on reading, and RelatedActivityId comes back as
        // the int 7.
        Assert.Equal(
            [Value("billable", "true"), Value("relatedActivityId", 7), Value("notes", "a note")],
            LegacyEntityTextDataHelper.GetValuesFromTextData("\uFEFF" + text));
    }

    [Fact]
    public void TextDataSkipsEmptyAndUnknownInput()
    {
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(null));
        // Empty elements and IsOvernightActivity are dropped; a RelatedActivityId that is not a
        // number stays the string x.
        Assert.Equal([Value("relatedActivityId", "x")], LegacyEntityTextDataHelper.GetValuesFromTextData(
            "<R><Empty/><IsOvernightActivity>true</IsOvernightActivity><RelatedActivityId>x</RelatedActivityId></R>"));
        // A group with no values yields no text data at all.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(TagSchema, "Group", new ExpandoObject()));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity("Unknown", "Activity", 1, null, null));
    }

    [Fact]
    public void FolderGroupAndGroupListValuesKeepNonNullFieldsAndMapIds()
    {
        var folder = LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "F", DisplayKey = "k" });
        Assert.Equal(new Dictionary<string, object> { ["name"] = "F", ["key"] = "k" }, folder.Values);

        // The Name in TextData overrides DisplayName, while the Color property red wins over the
        // text's blue. FolderId f1 is replaced by the entity id from the map.
        var group = LegacyEntityValueFactory.CreateGroup(
            new GroupResource
            {
                DisplayName = "shown", Color = "red", SkipColor = true, FolderId = "f1",
                TextData = "<TagGroupTextData><Name>from text</Name><Color>blue</Color></TagGroupTextData>"
            },
            new() { ["f1"] = new Change("folder-entity") });
        Assert.Equal(new Dictionary<string, object>
        {
            ["name"] = "from text", ["color"] = "red", ["skipColor"] = true, ["folderId"] = "folder-entity"
        }, group.Values);

        // Group ids map to entity ids in the given order, and the unset color is left out of the
        // values.
        var groupList = LegacyEntityValueFactory.CreateGroupList(
            new GroupListResource { GroupIds = ["g2", "g1"] },
            new() { ["g1"] = new Change("e1"), ["g2"] = new Change("e2") });
        Assert.Equal(new[] { "e2", "e1" }, groupList.Values["groupIds"]);
        Assert.False(groupList.Values.ContainsKey("color"));
    }

    [Fact]
    public void ActivityValuesNeedAValidInterval()
    {
        var start = new DateTimeOffset(2024, 5, 6, 9, 0, 0, TimeSpan.Zero);
        var activity = new ActivityResource
        {
            DisplayName = "A", StartTime = start, EndTime = start.AddHours(1), GroupId = "g", IsActive = true,
            TextData = "<TagActivityTextData><Notes>n</Notes></TagActivityTextData>"
        };
        var groups = new Dictionary<string, Change> { ["g"] = new("group-entity") };

        // With false as the second argument no name key is written; with true, in the next check,
        // the display name A is added.
        var values = LegacyEntityValueFactory.CreateActivity(activity, false, groups, [])!.Values;
        Assert.Equal(new Dictionary<string, object>
        {
            ["notes"] = "n", ["groupId"] = "group-entity", ["isActive"] = true,
            ["timeInterval"] = new ActivityTimeInterval(start, start.AddHours(1))
        }, values);
        Assert.Equal("A", LegacyEntityValueFactory.CreateActivity(activity, true, groups, [])!.Values["name"]);

        // An end before the start makes CreateActivity return null.
        activity.EndTime = start.AddSeconds(-1);
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, groups, []));
    }

    [Fact]
    public void DataMovingResourcesCopyTheirSource()
    {
        var report = new SharedReport { Id = 3, Hash = "h", Name = "n", TagCombinations = ["a"], BillableFilterType = 2 };
        var resource = SharedReportResource.Create(report);
        Assert.Equal((3, "h", "n", 2), (resource.Id, resource.Hash, resource.Name, resource.BillableFilterType));
        // The tag list is the report's own instance, not a copy.
        Assert.Same(report.TagCombinations, resource.TagCombinations);

        var time = DateTimeOffset.UnixEpoch;
        var screenshot = ScreenshotDocumentsResource.Create("user", "env", time, 9);
        // Sequence comes back as a long, hence 9L.
        Assert.Equal(("user", "env", time, 9L),
            (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));
    }
}
