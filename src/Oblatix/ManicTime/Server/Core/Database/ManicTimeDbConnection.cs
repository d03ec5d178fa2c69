using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace Oblatix.ManicTime.Server.Core.Database;

/// <summary>
/// The server's MariaDB database, named by ConnectionStrings:Default. Every call opens a pooled
/// connection of its own, so one instance may serve many callers.
/// </summary>
public sealed class ManicTimeDbConnection : IDisposable
{
    private readonly string _connectionString;

    public ManicTimeDbConnection(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("Default");
    }

    public async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<List<T>> QueryAsync<T>(string sql, Func<DbDataReader, T> map, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(map(reader));
        }
        return result;
    }

    /// <summary>
    /// Runs the action on one command inside a transaction, committed when the action completes.
    /// </summary>
    public async Task ExecuteWithTransaction(Func<IDbCommand, CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        await action(command, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private async Task<MySqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new MySqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static MySqlCommand CreateCommand(MySqlConnection connection, string sql, (string Name, object Value)[] parameters)
    {
        var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    public void Dispose()
    {
    }
}
