/*
 * Adds a by-name field reader that turns database nulls into the target type's default value.
 */
using Npgsql;
using System;
using System.Data.Common;
using System.Linq;

namespace MyPhoneServer.Common
{
    internal static class NpgsqlDataReaderExtensions
    {
        /// <summary>
        /// Extracts a value from a DbDataReader by its field name, returns default if the value is DBNull.
        /// </summary>
        /// <typeparam name="T">Type to cast the value to</typeparam>
        /// <param name="reader">Instance of object on which this method will apply to</param>
        /// <param name="fieldName">Name of the field to read</param>
        /// <returns>Value from a DbDataReader by its field name, or default if the value is DBNull</returns>
        public static T Get<T>(this DbDataReader reader, string fieldName)
        {
            object value = reader[fieldName];
            // DBNull becomes default(T), which is null for reference types and zero for numbers.
            // The cast is an unboxing cast, so reading an int column as long throws
            // InvalidCastException.
            if (value != DBNull.Value)
            {
                return (T)value;
            }
            return default;
        }
    }
}
