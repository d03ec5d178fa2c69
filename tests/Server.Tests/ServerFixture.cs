using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;

namespace Server.Tests;

/// <summary>
/// The program started once for all tests, against the MariaDB of scripts/start-database.sh,
/// with every log line kept for the tests to read.
/// </summary>
public class ServerFixture : WebApplicationFactory<Program>, ILoggerProvider
{
    public ConcurrentQueue<string> Logs { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureLogging(logging => logging.AddProvider(this));
    }

    ILogger ILoggerProvider.CreateLogger(string categoryName) => new ListLogger(Logs);

    private sealed class ListLogger(ConcurrentQueue<string> logs) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => logs.Enqueue(formatter(state, exception));
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
