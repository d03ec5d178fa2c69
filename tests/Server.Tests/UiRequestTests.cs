/*
 * Tests the UI request endpoint, which takes a POST to ui-api/requests/{name} with a JSON body
 * naming the request type. The first test seeds a user's application and computer-usage timelines,
 * then checks that CategoriesRequest streams per-group totals as NDJSON and that
 * ProductivityRequest returns per-day active and away time. The second test swaps in a request
 * type cache that also scans this assembly. It then checks that an unknown name or a plain request
 * type answers 404, and that missing sign-in, a non-administrator and a null body are rejected.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using static Server.Tests.TimelineTests;

namespace Server.Tests;

[Collection("server")]
public class UiRequestTests(ServerFixture server)
{
    /// <summary>
    /// Request type in the test assembly, used to show that a type the cache can resolve is still
    /// answered with 404.
    /// </summary>
    public record PlainRequest : IRequest<Unit>;

    private static Task<HttpResponseMessage> PostAsync(HttpClient client, string name, string body) =>
        client.PostAsync("ui-api/requests/" + name, new StringContent(body, Encoding.UTF8, "application/json"));

    [Fact]
    public async Task ReportRequestsAnswerTheUsersTotalsPerGroupAndPerDay()
    {
        var user = await server.CreateUserAsync();
        // Administrator membership is needed because the second test shows a signed-in
        // non-administrator gets 403 for CategoriesRequest.
        await server.Services.GetRequiredService<ServerRoleDatabase>().AddUserToRoleAsync(user.UserId, ServerRoleDatabase.Administrators, default);
        var evening = Day.AddHours(14);
        // Word's expected 01:30:00 is activity 3's hour plus only 30 minutes of activity 5, which
        // starts 9.5 hours before Day; so only the part inside the requested range counts.
        // Chrome's activity 6 is a day later and falls outside it.
        await CreateTimelineAsync(server, user.UserId, "ManicTime/Applications", null,
            new Change("Group", 1, EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>("name", "Word"))),
            new Change("Group", 2, EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>("name", "Chrome"))),
            Activity(3, Day, TimeSpan.FromHours(1), "groupId", 1), Activity(4, Day.AddHours(1), TimeSpan.FromMinutes(30), "groupId", 2),
            Activity(5, Day.AddHours(-9.5), TimeSpan.FromHours(1), "groupId", 1), Activity(6, Day.AddDays(1), TimeSpan.FromHours(1), "groupId", 2));
        // The evening activity is two hours long and is split by the asserts: one hour counts on
        // 2024-05-06 (1h + 1h = 02:00:00 active) and one hour on 2024-05-07. Activity 2 is the 30
        // minutes of away time.
        await CreateTimelineAsync(server, user.UserId, "ManicTime/ComputerUsage", null, Activity(1, Day, TimeSpan.FromHours(1), "isActive", true),
            Activity(2, Day.AddHours(1), TimeSpan.FromMinutes(30), "isActive", false), Activity(3, evening, TimeSpan.FromHours(2), "isActive", true));
        var client = ServerFixture.SignedIn(server.CreateClient(), user.Username, ServerFixture.UserPassword);

        var categories = await PostAsync(client, "CategoriesRequest", """{"from":"2024-05-06","to":"2024-05-06"}""");
        // Categories come back as newline-delimited JSON, one object per group, each line ending
        // in a newline.
        Assert.Equal("application/x-ndjson", categories.Content.Headers.ContentType.MediaType);
        Assert.Equal("{\"groupName\":\"Word\",\"duration\":\"01:30:00\"}\n{\"groupName\":\"Chrome\",\"duration\":\"00:30:00\"}\n", await categories.Content.ReadAsStringAsync());

        var productivity = JsonDocument.Parse(await (await PostAsync(client, "ProductivityRequest", """{"from":"2024-05-06","to":"2024-05-07"}""")).Content.ReadAsStringAsync());
        Assert.Equal("""[{"day":"2024-05-06","active":"02:00:00","away":"00:30:00"},{"day":"2024-05-07","active":"01:00:00","away":"00:00:00"}]""",
            JsonSerializer.Serialize(productivity.RootElement.GetProperty("days")));
    }

    [Fact]
    public async Task UnknownOrUnmarkedRequestsAreNotFoundAndAccessAndBodyAreChecked()
    {
        // Replaces the cache singleton so that PlainRequest's assembly is scanned as well; the
        // factory is disposed at the end of the test.
        using var factory = server.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddSingleton(new RequestTypeCache(typeof(Program).Assembly, typeof(PlainRequest).Assembly))));
        Assert.NotNull(factory.Services.GetRequiredService<RequestTypeCache>().GetType(nameof(PlainRequest)));
        var admin = ServerFixture.SignedIn(factory.CreateClient(), SignInAndSettingsTests.AdminEmail, SignInAndSettingsTests.AdminPassword);
        var user = await server.CreateUserAsync();
        var range = """{"from":"2024-05-06","to":"2024-05-06"}""";

        // A random suffix makes sure no request type can match the name.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(admin, "NoSuchRequest" + Guid.NewGuid().ToString("N"), range)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(admin, nameof(PlainRequest), "{}")).StatusCode);
        // A client that is not signed in gets 401, while a signed-in non-administrator gets 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(factory.CreateClient(), "CategoriesRequest", range)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(ServerFixture.SignedIn(factory.CreateClient(), user.Username, ServerFixture.UserPassword), "CategoriesRequest", range)).StatusCode);
        // The JSON literal null deserialises to no request, and the endpoint answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(admin, "ProductivityRequest", "null")).StatusCode);
    }
}
