/*
 * Holds the two-letter codes that name record types and the fields inside them. They are shared as
 * plain string constants and static fields, and nothing here reads or builds a record.
 * SuppMessages gathers the record codes into one list that other code can look up.
 */
using System.Collections.Generic;
namespace syleZa
{
    internal static class FiasRecords
    {
        public const string CheckIn = "GI";
        public const string CheckOut = "GO";
        public const string GuestChange = "GC";
        public const string WakeupReq = "WR";
        public const string WakeupClear = "WC";
        public const string WakeupAns = "WA";
        public const string RoomEqStat = "RE";
        public const string RemoteCheckOut = "XC";
        public const string PostSimple = "PS";
        public const string PostAcc = "PA";
        public const string LinkStart = "LS";
        public const string LinkEnd = "LE";
        public const string LinkDesc = "LD";
        public const string LinkRecord = "LR";
        public const string LinkAlive = "LA";
        public const string DatabaseResyncRequest = "DR";
        public const string DatabaseResyncStart = "DS";
        public const string DatabaseResyncEnd = "DE";
        /// <summary>
        /// Written as literals, not as the constants above, so changing a constant leaves this list
        /// as it was. It holds 16 of the 18 record codes and leaves out LD and LR. The array size
        /// of 16 must match the number of entries.
        /// </summary>
        public static List<string> SuppMessages = new List<string>((IEnumerable<string>)new string[16]
        {
            "GI",
            "GO",
            "GC",
            "WR",
            "WC",
            "WA",
            "RE",
            "XC",
            "LS",
            "LE",
            "LA",
            "PS",
            "PA",
            "DR",
            "DS",
            "DE"
        });
    }
    /// <summary>
    /// These codes are static fields, not const. That means they can't be used as switch case
    /// labels or attribute arguments.
    /// </summary>
    internal static class FiasFields
    {
        public static string RoomNO = "RN";
        public static string ShareFlag = "GS";
        public static string GuestNumber = "G#";
        public static string FirstName = "GF";
        public static string GuestName = "GN";
        public static string GuestTitle = "GT";
        public static string OldRoomNo = "RO";
        public static string FiasDate = "DA";
        public static string FiasTime = "TI";
        public static string AnswStat = "AS";
        /// <summary>
        /// NR and OK are named as values of the AS answer-status field, not as field codes.
        /// </summary>
        public static string AnswStatNoResp = "NR";
        public static string AnswStatOk = "OK";
        public static string SwapFlag = "SF";
        public static string RoomRest = "CS";
        public static string DND = "DN";
        public static string MiniBarRights = "MR";
        public static string RoomStatus = "RS";
        public static string VMStatus = "VM";
        public static string MLStatus = "ML";
        public static string RecIndicator = "RI";
        public static string FieldList = "FL";
        public static string Interface = "IF";
        public static string Vers = "V#";
        public static string PostType = "PT";
        public static string MinibarArticle = "MA";
        public static string NoOfArticles = "M#";
        public static string SequenceNo = "P#";
        public static string TotalAmount = "TA";
        public static string DialedDigits = "DD";
        public static string Duration = "DU";
        public static string WorkstationID = "WS";
        public static string SalesOutlet = "SO";
    }
}
