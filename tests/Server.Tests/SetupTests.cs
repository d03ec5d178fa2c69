/*
 * Tests the tracker setup endpoints ui-api/setup and the legacy ui-api/setup-obsolete. The tests
 * cover the downloaded file's name and content, reading back the last saved settings, and user
 * checks. They also cover password handling under Windows authentication, rejection of invalid
 * legacy input, and a 403 for users without CreateSetup. All tests run against the shared server
 * and database, so URLs are made unique per run.
 */
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Server.Tests;

[Collection("server")]
public class SetupTests(ServerFixture server)
{
    /// <summary>
    /// Builds a form body from pairs. Duplicate keys are kept, which the legacy form needs for
    /// repeated trackingScheduleWeekdays.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    [Fact]
    public async Task TheTrackerFileCarriesServerPathsAndTheClientUsersTokenAndIsReadBack()
    {
        var email = (await server.CreateUserAsync()).Username;
        // A unique URL ensures that the read-back checks cannot match a value saved by another
        // test.
        var url = $"http://{Guid.NewGuid():N}.example/";
        var client = server.Client();
        // The URL is padded with spaces and the username is upper-cased. The expected file holds
        // the trimmed URL and the lower-case user's token.
        var response = await client.PostAsync("ui-api/setup", Form(("serverUrl", $" {url} "), ("dataFolderOption", "custom"), ("dataFolder", @"D:\Data"), ("clientUsername", email.ToUpperInvariant())));

        Assert.Equal("ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.FileName);
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        // Under the default authentication the file carries the client user's token ("token-" +
        // email) and no password.
        Assert.Equal((url, "token-" + email, @"D:\Data", "forbid"), ((string)file["server"]["url"], (string)file["server"]["accessToken"], (string)file["paths"]["dataDir"], (string)file["_override"]));
        Assert.Null(file["server"]["password"]);
        Assert.Equal(url, (string)JObject.Parse(await client.GetStringAsync("ui-api/setup"))["server"]["url"]);
    }

    [Fact]
    public async Task CheckUserIsValidOnlyForAnExistingUnlockedUser()
    {
        var email = (await server.CreateUserAsync()).Username;
        var client = server.Client();
        // Three cases, traced in order: an empty name gives "Invalid", an unknown user gives
        // "Invalid", and the user just created gives "Valid". The answer is a JSON string, hence
        // the quotes.
        foreach (var (name, expected) in new[] { ("", "Invalid"), ("nobody-" + email, "Invalid"), (email, "Valid") })
        {
            Assert.Equal($"\"{expected}\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(name)));
        }
    }

    [Fact]
    public async Task UnderWindowsAuthenticationTheClientPasswordIsStoredAndMaskedAndADomainUserIsChecked()
    {
        // Derives a second host with AuthenticationType set to Windows over the same database;
        // disposing it at the end of the test stops that host.
        using var windows = server.WithWebHostBuilder(builder => builder.UseSetting("AuthenticationType", "Windows"));
        var client = ServerFixture.SignedIn(windows.CreateClient(), SignInAndSettingsTests.AdminEmail, SignInAndSettingsTests.AdminPassword);
        var response = await client.PostAsync("ui-api/setup", Form(("serverUrl", "http://x/"), ("clientUsername", @"CORP\someone"), ("updateClientPassword", "true"), ("clientPassword", "Secret-1")));
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        // Under Windows authentication the file holds the domain username and the clear client
        // password.
        Assert.Equal((@"CORP\someone", "Secret-1"), ((string)file["server"]["username"], (string)file["server"]["password"]));
        // The stored settings show the password as eight asterisks, not in clear.
        Assert.Equal("********", (string)JObject.Parse(await client.GetStringAsync("ui-api/setup"))["server"]["password"]);
        // A domain account is checked against Windows users, and this one is not found.
        Assert.Equal("\"Invalid\"", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(@"CORP\someone")));
    }

    [Fact]
    public async Task TheLegacyFileIsUtf8XmlKeepsStoredPasswordsAndRefusesAnInvalidFile()
    {
        var client = server.Client();
        var url = $"http://{Guid.NewGuid():N}.example/";
        (string, string)[] Fields(string serverUrl, string password, string clientPassword, params (string, string)[] more) =>
        [("licenseType", "license"), ("licenseName", " Holder "), ("licenseKey", "KEY-1"), ("serverUrl", serverUrl), ("publishTagTimeline", "true"),
            ("publishDocumentsTimeline", "true"), ("checkForNewVersion", "true"), ("dataFolderOption", "custom"), ("dataFolder", @"D:\Data"),
            ("trackingScheduleEnabled", "true"), ("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "5"), ("trackingScheduleFrom", "8:30"),
            ("trackingScheduleTo", "17:00"), ("applicationTracking", "only"), ("applicationsList", "word.exe\n\n excel.exe "), ("webSiteTracking", "all"),
            ("password", password), ("logOnAs", "custom"), ("clientUsername", "client"), ("clientPassword", clientPassword), .. more];

        // The update flags make this first post store both the database and client passwords.
        var first = await client.PostAsync("ui-api/setup-obsolete", Form(Fields(url, "db-1", "client-1", ("updatePassword", "true"), ("updateClientPassword", "true"))));
        Assert.Equal("ManicTimeSettings.xml", first.Content.Headers.ContentDisposition?.FileName);
        var bytes = await first.Content.ReadAsByteArrayAsync();
        // The file starts with the UTF-8 byte order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var xml = XDocument.Load(new MemoryStream(bytes)).Root;
        // The license value is the trimmed name and the key joined by a newline: " Holder " and
        // "KEY-1" give "Holder\nKEY-1".
        Assert.Equal(("Holder\nKEY-1", url, @"D:\Data", "db-1", "client-1", "true"), (xml.Element("Licensing").Element("License").Value, xml.Element("Server").Element("Url").Value,
            xml.Element("Paths").Element("DataDir").Value, xml.Element("Database").Element("Password").Value, xml.Element("Server").Element("Password").Value, xml.Element("Upgrade").Element("Check").Value));
        // The tag timeline has Home "server". The documents timeline has no Home element, so the
        // null joins as an empty string before the colon.
        Assert.Equal(["server:ManicTime/Tags", ":ManicTime/Documents"], xml.Descendants("SettingsServerTimelineDto").Select(t => t.Element("Home")?.Value + ":" + t.Element("SchemaName").Value));
        // Each chosen weekday, 1 and 5, gets its own Day with the times written as two-digit
        // hours, so "8:30" becomes 08:30.
        Assert.Equal(["1 08:30-17:00", "5 08:30-17:00"], xml.Descendants("Day").Select(d => $"{d.Element("DayOfWeek").Value} {d.Descendants("From").Single().Value}-{d.Descendants("To").Single().Value}"));
        // The application list is split on newlines, the empty line is dropped and the spaces are
        // trimmed.
        Assert.Equal(["word.exe", "excel.exe"], xml.Element("Tracking").Element("TrackingLists").Element("ProcessWhitelist").Elements().Select(e => e.Value));

        // Without the update flags, the new passwords db-2 and client-2 are ignored and the file
        // keeps the stored ones.
        var second = XDocument.Load(await (await client.PostAsync("ui-api/setup-obsolete", Form(Fields(url, "db-2", "client-2")))).Content.ReadAsStreamAsync()).Root;
        Assert.Equal(("db-1", "client-1"), (second.Element("Database").Element("Password").Value, second.Element("Server").Element("Password").Value));

        // A URL with the ftp scheme is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("ui-api/setup-obsolete", Form(Fields("ftp://" + Guid.NewGuid(), "", "")))).StatusCode);
        // Weekday 9 is out of range and is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("ui-api/setup-obsolete", Form(Fields(url, "", "", ("trackingScheduleWeekdays", "9"))))).StatusCode);
        var saved = JObject.Parse(await client.GetStringAsync("ui-api/setup-obsolete"));
        // The failed posts did not overwrite the saved URL, and the stored password reads back
        // masked.
        Assert.Equal((url, "********"), ((string)saved["server"]["url"], (string)saved["server"]["password"]));
    }

    [Fact]
    public async Task LegacyCheckUserNeedsADomainAndAnswersFalseWithoutOne()
    {
        var client = server.Client();
        foreach (var name in new[] { "someone", @"CORP\someone" })
        {
            // Under the default authentication, the legacy check answers false both for a plain
            // name and for a domain name.
            Assert.Equal("false", await client.GetStringAsync("ui-api/setup-obsolete/checkUser?clientPassword=x&updateClientPassword=true&clientUsername=" + Uri.EscapeDataString(name)));
        }
    }

    [Fact]
    public async Task AUserWithoutCreateSetupIsForbidden()
    {
        var client = server.Client((await server.CreateUserAsync()).Username, ServerFixture.UserPassword);
        // All six setup endpoints, legacy ones included, answer 403 to a plain user.
        foreach (var request in new Func<Task<HttpResponseMessage>>[] { () => client.GetAsync("ui-api/setup"), () => client.PostAsync("ui-api/setup", Form(("serverUrl", "http://x/"))),
            () => client.GetAsync("ui-api/setup-obsolete"), () => client.PostAsync("ui-api/setup-obsolete", Form(("serverUrl", "http://x/"))), () => client.GetAsync("ui-api/setup-obsolete/checkUser?clientUsername=a"),
            () => client.GetAsync("ui-api/setup/checkUser?clientUsername=a") })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await request()).StatusCode);
        }
    }
}
