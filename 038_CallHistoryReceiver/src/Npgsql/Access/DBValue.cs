/*
 * Holds a fixed piece of SQL literal text built by the From overloads. Strings are truncated, have
 * single quotes doubled and are wrapped in quotes. Dates, spans and doubles are formatted with the
 * invariant culture and quoted, booleans become TRUE or FALSE, and longs are written unquoted.
 */
namespace Npgsql.Access
{
    using System;
    using System.Collections.Generic;

    internal class DBValue
    {
        readonly string StrValue;

        static readonly string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public DBValue(string val)
        {
            StrValue = val;
        }

        public DBValue(long l)
        {
            StrValue = l.ToString();
        }

        public override string ToString()
        {
            return StrValue;
        }

        public static DBValue From(string? s, int maxlen)
        {
            // Null yields an empty quoted string, not SQL NULL.
            if (s == null)
                return new DBValue("''");

            // Truncation happens before quotes are doubled, so the literal can exceed maxlen:
            // maxlen 3 turns a'bc into a'b and then 'a''b'.
            if (s.Length > maxlen)
                s = s.Remove(maxlen);
            s = s.Replace("'", "''"); // SQL injection defence

            return new("'" + s + "'");
        }

        public static DBValue From(long l)
        {
            return new(l);
        }

        public static implicit operator DBValue(long l) => From(l);


        public static DBValue From(DateTime dt)
        {
            return new("'" + dt.ToString(DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture) + "'");
        }

        public static DBValue From(TimeSpan ts)
        {
            // The hh specifier writes only the hours component, so whole days of the span are not
            // included.
            return new("'" + ts.ToString(@"hh\:mm\:ss\.ffffff", System.Globalization.CultureInfo.InvariantCulture) + "'");
        }

        public static DBValue From(bool bval)
        {
            return new DBValue(bval ? "TRUE" : "FALSE");
        }

        public static DBValue From(double val)
        {
            string sval = val.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            return new("'" + sval + "'");

        }

        public static DBValue From(double val, double p)
        {
            // Rounds to a multiple of p by adding half a step and truncating: val 2.37, p 0.05
            // gives 2.395 / 0.05 = 47.9, then 47, then 2.35. The F format then writes two
            // decimals.
            long new_val = (long)((val + p / 2) / p);
            double rval = p * new_val;
            string sval = rval.ToString("F", System.Globalization.CultureInfo.InvariantCulture);
            return new("'" + sval + "'");
        }
    }
}
