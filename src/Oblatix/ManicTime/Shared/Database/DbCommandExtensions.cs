/*
 * These helpers cast to MySqlConnector and DbCommand types, so other providers throw
 * InvalidCastException.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Oblatix.ManicTime.Shared.Database;

public static class DbCommandExtensions
{
    public static void AddWithValue(this IDataParameterCollection parameters, string parameterName, object value)
    {
        ((MySqlParameterCollection)parameters).AddWithValue(parameterName, value ?? DBNull.Value);
    }

    public static Task<int> ExecuteNonQueryAsync(this IDbCommand command, CancellationToken cancellationToken)
    {
        return ((DbCommand)command).ExecuteNonQueryAsync(cancellationToken);
    }
}
