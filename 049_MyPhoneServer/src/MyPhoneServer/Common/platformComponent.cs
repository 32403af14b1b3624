/*
 * Database helpers the chat code reads rows with: DBStore.DbNull2Default gives a column's value,
 * or the type's default where the column is NULL.
 */
using System.Data.Common;

namespace MyPhoneServer.Common;

internal static class platformComponent
{
    internal static class DBStore
    {
        public static T DbNull2Default<T>(DbDataReader reader, int ordinal) =>
            reader.IsDBNull(ordinal) ? default : reader.GetFieldValue<T>(ordinal);
    }
}
