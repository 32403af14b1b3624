using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CallFlow.CFD
{
    /// <summary>
    /// CFD Functions
    /// </summary>
    public static class CFDFunctions
    {
        #region BooleanExpression Functions

        /// <summary>
        /// Returns 'true' if all conditions are true.
        /// </summary>
        public static bool AND(params bool[] conditions)
        {
            return conditions.All(x => x);
        }

        /// <summary>
        /// Returns 'true' if a condition is true.
        /// </summary>
        public static bool OR(params bool[] conditions)
        {
            return conditions.Any(x => x);
        }

        /// <summary>
        /// Returns 'true' if not the condition is false.
        /// </summary>
        public static bool NOT(bool cond)
        {
            return !cond;
        }

        /// <summary>
        /// Returns 'true' if both arguments are equal.
        /// </summary>
        public static bool EQUAL(object arg1, object arg2)
        {
            if (arg1 == null)
                return arg2 == null;
            if (arg2 == null)
                return false;

            if ((arg1.GetType() == typeof(Int16) || arg1.GetType() == typeof(Int32) || arg1.GetType() == typeof(Int64)) && (arg2.GetType() == typeof(Int16) || arg2.GetType() == typeof(Int32) || arg2.GetType() == typeof(Int64)))
            {
                long arg1_long = arg1.GetType() == typeof(Int16) ? (Int16)arg1 : arg1.GetType() == typeof(Int32) ? (Int32)arg1 : (Int64)arg1;
                long arg2_long = arg2.GetType() == typeof(Int16) ? (Int16)arg2 : arg2.GetType() == typeof(Int32) ? (Int32)arg2 : (Int64)arg2;

                return arg1_long == arg2_long;
            }

            return arg1.Equals(arg2);
        }

        /// <summary>
        /// Returns 'true' if both arguments are not equal.
        /// </summary>
        public static bool NOT_EQUAL(object arg1, object arg2)
        {
            return !EQUAL(arg1, arg2);
        }

        /// <summary>
        /// Returns 'true' if arg1 is greater than arg2.
        /// </summary>
        public static bool GREAT_THAN(IComparable arg1, IComparable arg2)
        {
            return arg1 != null && arg1.CompareTo(arg2) > 0;
        }

        /// <summary>
        /// Returns 'true' if arg1 is greater than arg2 or are equals.
        /// </summary>
        public static bool GREAT_THAN_OR_EQUAL(IComparable arg1, IComparable arg2)
        {
            if (arg1 == null)
                return arg2 == null;

            return arg1.CompareTo(arg2) >= 0;
        }

        /// <summary>
        /// Returns 'true' if arg1 is less than arg2.
        /// </summary>
        public static bool LESS_THAN(IComparable arg1, IComparable arg2)
        {
            return arg1 != null && arg1.CompareTo(arg2) < 0;
        }

        /// <summary>
        /// Returns 'true' if arg1 is less than arg2 or are equals.
        /// </summary>
        public static bool LESS_THAN_OR_EQUAL(IComparable arg1, IComparable arg2)
        {
            if (arg1 == null)
                return arg2 == null;

            return arg1.CompareTo(arg2) <= 0;
        }

        #endregion

        #region StringExpression Functions

        /// <summary>
        /// Returns string that joins the input strings.
        /// </summary>
        public static string CONCATENATE(params string[] strs)
        {
            return string.Join("", strs);
        }

        /// <summary>
        /// Returns 'true' if the container parameter contains the sub string.
        /// </summary>
        public static bool CONTAINS(string container, string s)
        {
            return container.Contains(s);
        }

        /// <summary>
        /// Returns a list of strings that split the input text by a separator.
        /// </summary>
        public static List<string> SPLIT(string text, string separator)
        {
            return text.Split(separator).ToList();
        }

        /// <summary>
        /// Trims the string 'str'.
        /// </summary>
        public static string TRIM(string str)
        {
            if (str == null)
                return string.Empty;
            return str.Trim();
        }

        /// <summary>
        /// Left substring of 'str' parameter with the number of characters returned by 'count' parameter.
        /// </summary>
        public static string LEFT(string str, int count)
        {
            if (str == null)
                return string.Empty;
            if (str.Length >= count)
                return str.Substring(0, count);
            return str;
        }

        /// <summary>
        /// Substring of 'str' parameter starting at the zero-based character position by 'start' parameter with the number of characters returned by 'count' parameter.
        /// </summary>
        public static string MID(string str, int start, int count)
        {
            if (str == null)
                return string.Empty;
            if (str.Length - start >= count)
                return str.Substring(start, count);
            return str.Substring(start);
        }

        /// <summary>
        /// Right substring of 'str' parameter with the number of characters returned by 'count' parameter.
        /// </summary>
        public static string RIGHT(string str, int count)
        {
            if (str == null)
                return string.Empty;
            if (str.Length >= count)
                return str.Substring(str.Length - count, count);
            return str;
        }

        /// <summary>
        /// Returns new text based on the 'str' parameter replacing the 'oldtext' parameter with 'newtext' parameter.
        /// </summary>
        public static string REPLACE(string str, string oldtext, string newtext)
        {
            if (str == null)
                return string.Empty;
            return str.Replace(oldtext, newtext);
        }

        /// <summary>
        /// Returns new text based on the 'str' parameter replacing the regular expression parameter 'regexp' with 'newtext' parameter.
        /// </summary>
        public static string REPLACE_REG_EXP(string str, string regexp, string newtext)
        {
            return System.Text.RegularExpressions.Regex.Replace(str, regexp, newtext);
        }

        /// <summary>
        /// Returns new text based on the 'str' parameter converted to uppercase.
        /// </summary>
        public static string UPPER(string str)
        {
            if (str == null)
                return string.Empty;
            return str.ToUpper(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns new text based on the 'str' parameter converted to lowercase.
        /// </summary>
        public static string LOWER(string str)
        {
            if (str == null)
                return string.Empty;
            return str.ToLower(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns the current date and time.
        /// </summary>
        public static DateTime NOW()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Returns the number of characters in the input string.
        /// </summary>
        public static int LEN(string str)
        {
            if (str == null)
                return 0;
            return str.Length;
        }
        #endregion

        #region NumericalExpression Functions

        /// <summary>
        /// Returns the sum of all the input numbers.
        /// </summary>
        public static int SUM(params int[] numbers)
        {
            return numbers.Sum();
        }

        /// <summary>
        /// Returns a negative number of the input number.
        /// </summary>
        public static int NEGATIVE(int number)
        {
            return -number;
        }

        /// <summary>
        /// Returns the multiplication of all the input numbers.
        /// </summary>
        public static int MULTIPLY(params int[] numbers)
        {
            return numbers.Aggregate((a, b) => a * b);
        }

        /// <summary>
        /// Returns the result of two numbers divided.
        /// </summary>
        public static int DIVIDE(int divisor, int dividend)
        {
            return divisor / dividend;
        }

        /// <summary>
        /// Returns the absolute value of the input number.
        /// </summary>
        public static int ABS(int number)
        {
            return number < 0 ? -number : number;
        }

        /// <summary>
        /// Returns the sum of all the input numbers.
        /// </summary>
        public static long SUM_LONG(params long[] numbers)
        {
            return numbers.Sum();
        }

        /// <summary>
        /// Returns a negative number of the input number.
        /// </summary>
        public static long NEGATIVE_LONG(long number)
        {
            return -number;
        }

        /// <summary>
        /// Returns the multiplication of all the input numbers.
        /// </summary>
        public static long MULTIPLY_LONG(params long[] numbers)
        {
            return numbers.Aggregate((a, b) => a * b);
        }

        /// <summary>
        /// Returns the result of two numbers divided.
        /// </summary>
        public static long DIVIDE_LONG(long divisor, long dividend)
        {
            return divisor / dividend;
        }

        /// <summary>
        /// Returns the absolute value of the input number.
        /// </summary>
        public static long ABS_LONG(long number)
        {
            return number < 0 ? -number : number;
        }

        #endregion

        #region TableExpression Functions

        /// <summary>
        /// Returns the cell value of a table.
        /// </summary>
        public static object GET_TABLE_CELL_VALUE(List<object[]> table, int row, int col)
        {
            return table[row][col];
        }

        /// <summary>
        /// Returns the rows number of a table.
        /// </summary>
        public static int GET_TABLE_ROW_COUNT(List<object[]> table)
        {
            if (table == null)
                return 0;
            return table.Count;
        }

        #endregion

        #region ListExpression Functions

        /// <summary>
        /// Returns the value at a given position in the list.
        /// </summary>
        public static object GET_LIST_ITEM(List<object> list, int index)
        {
            return list[index];
        }

        /// <summary>
        /// Returns the number of elements in a list.
        /// </summary>
        public static int GET_LIST_ITEM_COUNT(List<object> list)
        {
            if (list == null)
                return 0;
            return list.Count;
        }

        #endregion

        #region Conversions

        /// <summary>
        /// Convert an object into a boolean value.
        /// </summary>
        public static bool TO_BOOLEAN(object o)
        {
            return Convert.ToBoolean(o);
        }

        /// <summary>
        /// Convert an object into a integer value.
        /// </summary>
        public static int TO_INTEGER(object o)
        {
            return Convert.ToInt32(o);
        }

        /// <summary>
        /// Convert an object into a long value.
        /// </summary>
        public static long TO_LONG(object o)
        {
            return Convert.ToInt64(o);
        }

        /// <summary>
        /// Convert an object into a string value.
        /// </summary>
        public static string TO_STRING(object o)
        {
            return Convert.ToString(o) ?? string.Empty;
        }

        #endregion
    }
}
