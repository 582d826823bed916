/*
 * Adds named parameters to any ADO.NET command by finding the provider's own AddWithValue(string,
 * object) through reflection, because the base DbParameterCollection has no such method; the
 * DbCommand overload and Set both route through it.
 */
using System.Data.Common;

namespace TeldaLio.Web.Data;

public static class DbParameterCollectionExtensions
{
    public static void AddWithValue(this DbParameterCollection collection, string parameterName, object? value)
    {
        var method = collection.GetType().GetMethod("AddWithValue", [typeof(string), typeof(object)]);
        if (method is not null)
        {
            // A null value is passed as DBNull.Value so the provider binds SQL NULL; a collection
            // without that method gets NotSupportedException.
            method.Invoke(collection, [parameterName, value ?? DBNull.Value]);
            return;
        }

        throw new NotSupportedException("Unsupported DB parameter collection type: " + collection.GetType().FullName);
    }

    /// <summary>Shorthand for cmd.Parameters.AddWithValue.</summary>
    public static void AddWithValue(this DbCommand command, string parameterName, object? value) =>
        command.Parameters.AddWithValue(parameterName, value);

    /// <summary>The same shorthand, returning the command so that calls chain.</summary>
    public static T Set<T>(this T command, string parameterName, object? value) where T : DbCommand
    {
        // T keeps the concrete command type, so chained Set calls return, for example, a
        // MySqlCommand.
        command.AddWithValue(parameterName, value);
        return command;
    }
}
