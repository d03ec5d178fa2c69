/*
 * Starts the program once for each test collection and registers itself as a logger provider, so
 * every formatted log line lands in Logs. Client signs in with Basic credentials, defaulting to
 * the administrator. CreateUserAsync writes a user straight into the user database.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// The program started once for all tests, against the MariaDB of scripts/start-database.sh,
/// with every log line kept for the tests to read.
/// </summary>
public class ServerFixture : WebApplicationFactory<Program>, ILoggerProvider
{
    /// <summary>
    /// Password of every user made by CreateUserAsync.
    /// </summary>
    public const string UserPassword = "User-123";

    /// <summary>
    /// A concurrent queue because loggers write from request threads. It lives as long as the
    /// fixture, so lines from all tests in the collection accumulate.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();

    /// <summary>
    /// Each call builds a new HttpClient, so clients for different users never share headers.
    /// </summary>
    public HttpClient Client(string username = SignInAndSettingsTests.AdminEmail, string password = SignInAndSettingsTests.AdminPassword) =>
        SignedIn(CreateClient(), username, password);

    public static HttpClient SignedIn(HttpClient client, string username, string password)
    {
        // Sets the header on DefaultRequestHeaders, so every request from this client carries it;
        // the same client is returned.
        client.DefaultRequestHeaders.Authorization = SignInAndSettingsTests.Basic(username, password);
        return client;
    }

    /// <summary>
    /// A new user with UiAccess only, signing in with UserPassword; its token is "token-" + email.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync()
    {
        // The "N" format gives 32 hex digits with no dashes, so each call yields a new email in
        // the shared database.
        var email = $"user-{Guid.NewGuid():N}@example.com";
        // The password is hashed with the application's PasswordHasher, so Basic sign-in with
        // UserPassword verifies against it.
        return await Services.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew(UserType.ManicTimeUser, email, email, "Display " + email,
            Services.GetRequiredService<PasswordHasher>().HashPassword(UserPassword), "token-" + email), default);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureLogging(logging => logging.AddProvider(this));
    }

    /// <summary>
    /// Each category gets a new logger, but all of them write to the same Logs queue.
    /// </summary>
    ILogger ILoggerProvider.CreateLogger(string categoryName) => new ListLogger(Logs);

    private sealed class ListLogger(ConcurrentQueue<string> logs) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level is enabled, so tests can look for information lines.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Only the formatter's output is kept. The exception appears only if the formatter
        /// includes it.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => logs.Enqueue(formatter(state, exception));
    }
}

/// <summary>
/// Every class marked [Collection("server")] shares one ServerFixture instance, and xUnit does not
/// run tests of one collection in parallel.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
