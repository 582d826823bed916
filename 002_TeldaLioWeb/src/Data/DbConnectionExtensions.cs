/*
 * Builds a command on a connection with its SQL text set and, when one is given, its transaction
 * attached, in one call.
 */
using System.Data.Common;

namespace TeldaLio.Web.Data;

public static class DbConnectionExtensions
{
    public static DbCommand CreateCommand(this DbConnection connection, string commandText, DbTransaction? transaction = null)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = commandText;
        if (transaction is not null)
            cmd.Transaction = transaction;
        return cmd;
    }
}
