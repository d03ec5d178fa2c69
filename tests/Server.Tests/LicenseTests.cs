/*
 * Tests the ui-api/license endpoints on the shared server. The view reports the trial and its user
 * count, and the check answers "Invalid" for any key. Posts store only a lower-case "trial" and
 * keep the other client settings. A user without EditSettings gets an empty view, a check with no
 * error message and a 403 on save. Key refusal follows from ClientSettingsProvider returning null
 * for every name and key.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

[Collection("server")]
public class LicenseTests(ServerFixture server)
{
    [Fact]
    public async Task TheViewIsTheTrialAndTheCheckRefusesEveryKey()
    {
        var client = server.Client();
        var view = JObject.Parse(await client.GetStringAsync("ui-api/license"));
        Assert.Equal(("trial", LicenseInfo.TrialMaxUsers), ((string)view["licenseType"], (int)view["quantity"]));

        // Covers three cases: a name and key, empty values, and no query string at all. All three
        // are refused.
        foreach (var query in new[] { "licenseName=Holder&licenseKey=ABCD-1234", "licenseName=&licenseKey=", "" })
        {
            Assert.Equal("Invalid", (string)JObject.Parse(await client.GetStringAsync("ui-api/license/check?" + query))["errorMessage"]);
        }
    }

    [Fact]
    public async Task PostStoresTheTrialRefusesAnyKeyAndIgnoresAnUnknownType()
    {
        var settings = server.Services.GetRequiredService<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            // Seeds an empty License and an unrelated "Other" field, so the test can later check
            // that a post leaves the rest of the global settings alone.
            updater.SetClientSettings(new ClientSettings { Global = "{\"Licensing\":{\"License\":\"\"},\"Other\":7}" });
            await updater.CommitAsync();
        }
        // Reads a new snapshot on each call, so it sees commits made after it was defined.
        string Stored() => settings.GetSnapshotForGlobalScope().GetClientSettings().Global;
        var before = Stored();
        var client = server.Client();
        // With an empty stored license, the administrator's view answers 204 instead of a body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);

        Assert.True((await client.PostAsJsonAsync("ui-api/license", new { licenseType = "Trial" })).IsSuccessStatusCode);
        Assert.False((await client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Holder", licenseKey = "ABCD-1234" })).IsSuccessStatusCode);
        Assert.Equal(before, Stored());

        (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        Assert.Equal("trial", (string)JObject.Parse(await client.GetStringAsync("ui-api/license"))["licenseType"]);
        // After "trial" is stored, the "Other" value 7 is still there, so the post rewrites only
        // the licensing part.
        Assert.Equal(7, (int)JObject.Parse(Stored())["Other"]);
    }

    [Fact]
    public async Task AUserWithoutEditSettingsGetsNothingAndCannotSave()
    {
        var client = server.Client((await server.CreateUserAsync()).Username, ServerFixture.UserPassword);
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);
        // For a user without the permission, the check answers with a null errorMessage rather
        // than "Invalid".
        Assert.Null((string)JObject.Parse(await client.GetStringAsync("ui-api/license/check?licenseName=a&licenseKey=b"))["errorMessage"]);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
    }
}
