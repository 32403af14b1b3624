/*
 * Renders an NpgsqlParameter's value as text shaped like an SQL literal, choosing the form from
 * its NpgsqlDbType. GetValue calls IsNumericOrBoolean to decide whether to wrap the value in
 * single quotes, and IsBoolean to decide whether to lowercase it. RemoveNulls is a separate string
 * helper.
 */
namespace Npgsql.Access
{
    using System;

    internal static class NpgsqlCommandExtensions
    {
        /// <summary>
        /// Removes NULL chars in string
        /// </summary>
        internal static string RemoveNulls(this string str)
        {
            // As an extension method it can be called on a null reference, which then yields an
            // empty string.
            if (str == null)
            {
                str = string.Empty;
            }

            return str.Replace("\0", string.Empty);
        }

        /// <summary>
        /// Determines if <see cref="NpgsqlParameter.NpgsqlDbType"/> is numeric or boolean
        /// </summary>
        internal static bool IsNumericOrBoolean(this NpgsqlParameter param)
        {
            // Any type not listed here, such as text or timestamps, is quoted by GetValue; Money
            // counts as numeric and stays unquoted.
            if (param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Boolean ||
                param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Double ||
                param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Integer ||
                param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Numeric ||
                param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Real ||
                param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Smallint ||
                param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Bigint ||
                param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Money)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Determines if <see cref="NpgsqlParameter.NpgsqlDbType"/> of param is boolean
        /// </summary>
        internal static bool IsBoolean(this NpgsqlParameter param)
        {
            if (param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Boolean)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts a parameter value to string, wrapping with single quotes if non numeric
        /// or true/false if boolean parameter
        /// </summary>
        internal static string GetValue(this NpgsqlParameter param)
        {
            // A null parameter, a null Value and DBNull.Value all render as the unquoted word
            // null.
            if (param == null || param.Value == null || param.Value == DBNull.Value)
            {
                return "null";
            }

            string value = param.IsNumericOrBoolean() ? "" : "'";
            if (param.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.TimestampTz)
            {
                // The stored DateTime is relabelled as UTC whatever its Kind, then shown in the
                // machine's local time. The cast requires Value to be a DateTime, so a boxed
                // DateTimeOffset would throw InvalidCastException.
                DateTimeOffset param_value = (DateTimeOffset) DateTime.SpecifyKind((DateTime) param.Value!, DateTimeKind.Utc);
                value += param_value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
            } else
            {
                // Booleans are lowercased, so True becomes true. Other values use their own
                // ToString without any escaping.
                value += param.IsBoolean() ? (param.Value!.ToString() ?? "").ToLowerInvariant() : param.Value!.ToString() ?? "";
            }
            value += param.IsNumericOrBoolean() ? "" : "'";
            return value;
        }
    }
}
