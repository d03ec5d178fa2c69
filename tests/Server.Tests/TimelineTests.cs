/*
 * Tests timeline handling on the shared server. Helpers insert timeline rows directly with SQL and
 * append change-log entries. The tests cover merging a local tag timeline into the user's server
 * tag timeline and the status codes for failed merges. They also cover timeline error messages,
 * conversion of legacy resources into entity values and text data, and the fields of data-moving
 * resources.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

[Collection("server")]
public class TimelineTests(ServerFixture server)
{
    /// <summary>
    /// Builds an Activity change with one named field plus the time interval field. For example,
    /// start Day and one hour give an interval from 09:00 to 10:00 at +02:00.
    /// </summary>
    public static Change Activity(int entityId, DateTimeOffset start, TimeSpan duration, string field, object value) =>
        new("Activity", entityId, EntityValues.CreateNonNullValues(new(field, value), ActivityTimeInterval.CreateValidOrNull(start, start + duration).CreateFieldValue()));

    /// <summary>
    /// Inserts the row directly so a test can choose schema and home, then appends the given
    /// changes to its change log.
    /// </summary>
    public static async Task<Timeline> CreateTimelineAsync(ServerFixture server, int userId, string schemaName, string home, params Change[] changes)
    {
        var key = Guid.NewGuid().ToString();
        await server.Services.GetRequiredService<ManicTimeDbConnection>().ExecuteAsync("INSERT INTO Timelines (TimelineKey, UserId, SchemaName, Home, DeviceName) VALUES (@key, @userId, @schema, @home, 'Laptop')",
            default, ("@key", key), ("@userId", userId), ("@schema", schemaName), ("@home", home));
        // Reads the timeline back to get the TimelineId the database assigned.
        var timeline = await server.Services.GetRequiredService<ITimelineService>().GetTimelineAsync(key, default);
        await server.Services.GetRequiredService<ChangeLogDatabase>().AddChangesAsync(timeline.TimelineId, changes, default);
        return timeline;
    }

    /// <summary>
    /// A fixed moment with a +02:00 offset, so intervals compare equal across runs.
    /// </summary>
    public static readonly DateTimeOffset Day = new(2024, 5, 6, 9, 0, 0, TimeSpan.FromHours(2));

    [Fact]
    public async Task MergeMovesNewTagActivitiesIntoTheServerTagTimelineAndDeletesTheSource()
    {
        var user = await server.CreateUserAsync();
        // The server tag timeline already holds entity 1, and the source holds entity 1 again plus
        // entity 2.
        var serverTags = await CreateTimelineAsync(server, user.UserId, "ManicTime/Tags", "server", Activity(1, Day, TimeSpan.FromHours(1), "name", "Project, Client"));
        var source = await CreateTimelineAsync(server, user.UserId, "ManicTime/Tags", null,
            Activity(1, Day, TimeSpan.FromHours(1), "name", "Project, Client"), Activity(2, Day.AddHours(2), TimeSpan.FromHours(1), "name", "Other"));
        var applications = await CreateTimelineAsync(server, user.UserId, "ManicTime/Applications", null);

        var listed = await server.Client(user.Username, ServerFixture.UserPassword).GetFromJsonAsync<TimelineViewModelRow[]>("ui-api/my-timelines");
        // Only the local tag timeline can merge. The server tag timeline and the applications
        // timeline cannot, and the rows come back in creation order.
        Assert.Equal(new[] { (serverTags.TimelineKey, false), (source.TimelineKey, true), (applications.TimelineKey, false) },
            listed.Select(t => (t.TimelineKey, t.CanMerge)));
        Assert.All(listed, t => Assert.Equal((user.Username, "Laptop"), (t.Username, t.DeviceDisplayName)));

        var response = await server.Client().PostAsync($"ui-api/my-timelines/{source.TimelineKey}/merge", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Null(await server.Services.GetRequiredService<ITimelineService>().GetTimelineAsync(source.TimelineKey, default));
        Assert.Empty(await server.Services.GetRequiredService<ChangeLogDatabase>().GetChangesAsync(source.TimelineId, default));
        var merged = await server.Services.GetRequiredService<ChangeLogDatabase>().GetChangesAsync(serverTags.TimelineId, default);
        // Entity 1 appears once rather than twice. Entity 2 is moved across with its name.
        Assert.Equal(new[] { (1, "Project, Client"), (2, "Other") }, merged.Select(c => (c.EntityId, c.Values.Get<string>("name"))));
        // The moved activity keeps its interval, Day plus two hours to Day plus three hours.
        Assert.Equal(ActivityTimeInterval.CreateValidOrNull(Day.AddHours(2), Day.AddHours(3)), merged[1].Values.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName));
    }

    [Fact]
    public async Task MergeAnswersNotFoundBadRequestAndForbiddenAndDeletesNothing()
    {
        var user = await server.CreateUserAsync();
        var serverTags = await CreateTimelineAsync(server, user.UserId, "ManicTime/Tags", "server");
        var source = await CreateTimelineAsync(server, user.UserId, "ManicTime/Tags", null);
        var admin = server.Client();

        // An unknown key answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"ui-api/my-timelines/{Guid.NewGuid()}/merge", null)).StatusCode);
        // Merging the server tag timeline itself answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"ui-api/my-timelines/{serverTags.TimelineKey}/merge", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client(user.Username, ServerFixture.UserPassword).PostAsync($"ui-api/my-timelines/{source.TimelineKey}/merge", null)).StatusCode);
        var timelines = server.Services.GetRequiredService<ITimelineService>();
        // After the failed attempts, both timelines still exist.
        Assert.NotNull(await timelines.GetTimelineAsync(serverTags.TimelineKey, default));
        Assert.NotNull(await timelines.GetTimelineAsync(source.TimelineKey, default));
    }

    [Fact]
    public async Task TimelineErrorMessageNamesKeyOwnerDeviceAndSchemaOrOnlyTheKey()
    {
        var user = await server.CreateUserAsync();
        var timeline = await CreateTimelineAsync(server, user.UserId, "ManicTime/ComputerUsage", null);
        var errorHelper = server.Services.GetRequiredService<ErrorHelper>();
        var unknownKey = Guid.NewGuid().ToString();

        // For a known timeline the message names the key, the owner's display name, the device and
        // the schema, followed by the exception text.
        Assert.StartsWith($"Error on timeline {timeline.TimelineKey}, {user.DisplayName}, Laptop, ManicTime/ComputerUsage. System.Exception: boom",
            await errorHelper.CreateTimelineErrorMessageAsync(new Exception("boom"), timeline.TimelineKey, default));
        // For an unknown key only the key is named.
        Assert.StartsWith($"Error on timeline {unknownKey}. System.Exception: boom", await errorHelper.CreateTimelineErrorMessageAsync(new Exception("boom"), unknownKey, default));
    }

    [Fact]
    public void LegacyResourcesBecomeEntityValuesAndTextDataIsWrittenBackForKnownSchemas()
    {
        // These maps link legacy string ids to changes; only their EntityId ends up in the
        // converted values.
        var folders = new Dictionary<string, Change> { ["f"] = new("Folder", 7, null) };
        var groups = new Dictionary<string, Change> { ["g"] = new("Group", 8, null) };
        var groupLists = new Dictionary<string, Change> { ["l"] = new("GroupList", 9, null) };

        var group = LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Word", FolderId = "f", TextData = "<GroupTextData><Notes>n</Notes><ProcessName>winword</ProcessName></GroupTextData>" }, folders);
        // TextData elements become camel-case values next to name, and folder "f" resolves to
        // entity 7.
        Assert.Equal(new Dictionary<string, object> { ["notes"] = "n", ["processName"] = "winword", ["name"] = "Word", ["folderId"] = 7 }, group.Values.ToDictionary(p => p.Key, p => p.Value));
        Assert.Equal(new[] { 8 }, LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g"] }, groups).Get<int[]>("groupIds"));
        Assert.Equal("Docs", LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Docs" }).Get<string>("name"));

        var activity = LegacyEntityValueFactory.CreateActivity(new ActivityResource { DisplayName = "a", GroupId = "g", GroupListId = "l", StartTime = Day, EndTime = Day.AddHours(1),
            TextData = "<ActivityTextData><RelatedActivityId>5</RelatedActivityId></ActivityTextData>" }, true, groups, groupLists);
        Assert.Equal((5, "a", 8, 9, new ActivityTimeInterval(Day, Day.AddHours(1))), (activity.Get<int>("relatedActivityId"), activity.Get<string>("name"),
            activity.Get<int>("groupId"), activity.Get<int>("groupListId"), activity.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName)));
        // An activity whose start equals its end yields null instead of an entity.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = Day, EndTime = Day }, true, groups, groupLists));

        // For the Tags schema the related id and notes are written as TagActivityTextData.
        Assert.Equal("<TagActivityTextData><RelatedActivityId>5</RelatedActivityId><Notes>n</Notes></TagActivityTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromActivity("ManicTime/Tags", "Activity", 5, "n", null));
        Assert.All(new[] { "ManicTime/Applications", "ManicTime/Documents", "ManicTime/ComputerUsage" },
            schema => Assert.NotNull(LegacyEntityTextDataHelper.GetTextDataFromActivity(schema, "Activity", 5, null, null)));
        // An unknown schema yields null text data.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity("Other/Schema", "Activity", 5, "n", null));
    }

    [Fact]
    public void DataMovingResourcesCarryTheirFields()
    {
        var report = SharedReportResource.Create(new SharedReport { Id = 3, Hash = "h", Name = "n", TagCombinations = ["a"], BillableFilterType = 2 });
        Assert.Equal((3, "h", "n", "a", 2), (report.Id, report.Hash, report.Name, report.TagCombinations.Single(), report.BillableFilterType));
        var screenshots = ScreenshotDocumentsResource.Create("oidc", "env", Day, 4);
        Assert.Equal(("oidc", "env", Day, 4L), (screenshots.OpenIdConnectUserId, screenshots.EnvironmentId, screenshots.ScreenshotTime, screenshots.Sequence));
    }

    /// <summary>
    /// Holds only the listing fields these tests read from the JSON.
    /// </summary>
    private record TimelineViewModelRow(string TimelineKey, bool CanMerge, string Username, string DeviceDisplayName);
}
