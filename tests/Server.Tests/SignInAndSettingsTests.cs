/*
 * Tests Basic sign-in of the seeded administrator through the registered authentication scheme,
 * and the token read from the signed-in principal. Also tests data protection key files: they are
 * stored encrypted, read back by a second host, deleted when broken and kept when locked. Last, it
 * tests that scoped settings are read back only after a commit and only in their own scope.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

[Collection("server")]
public class SignInAndSettingsTests(ServerFixture server)
{
    /// <summary>
    /// The administrator credentials the other tests use by default through ServerFixture.Client.
    /// </summary>
    public const string AdminEmail = "admin@example.com", AdminPassword = "ChangeMe-123";

    /// <summary>
    /// The Base64 of the UTF-8 text "user:password"; for example "a" and "b" give "a:b", which
    /// encodes as "YTpi".
    /// </summary>
    public static AuthenticationHeaderValue Basic(string username, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

    [Fact]
    public async Task AdministratorSignsInWithBasicCredentialsAndAWrongPasswordFails()
    {
        async Task<AuthenticateResult> SignIn(string password)
        {
            // A fresh scope per attempt, so scoped services are new each time.
            using var scope = server.Services.CreateScope();
            // RequestServices lets AuthenticateAsync find the authentication service and run the
            // default scheme.
            var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            context.Request.Headers.Authorization = Basic(AdminEmail, password).ToString();
            return await context.AuthenticateAsync();
        }

        var signedIn = await SignIn(AdminPassword);
        Assert.True(signedIn.Succeeded);
        // The accessor reads the token from the principal of the current context; the
        // administrator's token allows EditSettings.
        var accessor = new AuthorizationTokenAccessor(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = signedIn.Principal } });
        Assert.True(accessor.Token.IsAuthorized(Operation.EditSettings));
        Assert.False((await SignIn("wrong")).Succeeded);
        // A context without a signed-in user yields the shared AuthorizationToken.NotSet instance.
        Assert.Same(AuthorizationToken.NotSet, new AuthorizationTokenAccessor(new HttpContextAccessor { HttpContext = new DefaultHttpContext() }).Token);
    }

    [Fact]
    public void KeysAreStoredEncryptedReadBackAfterRestartAndBrokenFilesAreDeletedButUnreadableOnesKept()
    {
        // Protecting once ensures that at least one key exists on disk.
        server.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("payload");
        var directory = Path.Combine(server.Services.GetRequiredService<IGlobalAppSettingsSnapshot>().DataDir(), "EncryptionKeys");
        var files = Directory.GetFiles(directory, "*.encrypted.xml");
        Assert.NotEmpty(files);
        // The files do not parse as XML, which shows they hold encrypted rather than plain key
        // XML.
        Assert.ThrowsAny<XmlException>(() => XDocument.Load(files[0]));
        var keyIds = server.Services.GetRequiredService<IKeyManager>().GetAllKeys().Select(k => k.KeyId).Order().ToArray();

        using (var restarted = new ServerFixture())
        {
            restarted.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("payload");
            Assert.Equal(keyIds, restarted.Services.GetRequiredService<IKeyManager>().GetAllKeys().Select(k => k.KeyId).Order().ToArray());
        }
        Assert.Equal(files.Length, Directory.GetFiles(directory, "*.encrypted.xml").Length);

        var broken = Path.Combine(directory, "broken.encrypted.xml");
        File.WriteAllBytes(broken, Encoding.UTF8.GetBytes("<not-encrypted/>"));
        // The broken file is skipped, so the count is unchanged. The file is deleted and a parse
        // failure naming it is logged.
        Assert.Equal(files.Length, server.Services.GetRequiredService<FileSystemXmlRepository>().GetAllElements().Count);
        Assert.False(File.Exists(broken));
        Assert.Contains(server.Logs, line => line.StartsWith("Failed parsing XElement from " + broken));

        // FileShare.None makes one key file unreadable while the handle is open, so that key is
        // left out of the count but the file is kept.
        using (File.Open(files[0], FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Equal(files.Length - 1, server.Services.GetRequiredService<FileSystemXmlRepository>().GetAllElements().Count);
        }
        Assert.True(File.Exists(files[0]));
    }

    [Fact]
    public async Task CommittedSettingsAreReadBackPerScopeAndUncommittedOnesAreNot()
    {
        var settings = server.Services.GetRequiredService<GlobalAppSettings>();
        var userScope = new[] { new SettingsScope("User", Guid.NewGuid().ToString()) };
        var key = "Test" + Guid.NewGuid();
        using (var updater = await settings.GetUpdaterAsync(userScope, null, default))
        {
            updater.Set(key, 5);
            await updater.CommitAsync();
        }
        using (var updater = await settings.GetUpdaterAsync(userScope, null, default))
        {
            // This updater is disposed without CommitAsync, so the value 6 is discarded.
            updater.Set(key, 6);
        }

        using var read = await settings.GetUpdaterAsync(userScope, null, default);
        Assert.Equal(5, read.Get<int>(key));
        // The value was set in a user scope, so the global snapshot sees none and Get returns the
        // default 0.
        Assert.Equal(0, settings.GetSnapshotForGlobalScope().Get<int>(key));
    }
}
