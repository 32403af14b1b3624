/*
 * Carries an on-board UI request to create or delete an MCU as a compact JSON string. Parse reads
 * the same property names that ToString writes. It logs and returns null when the text is not
 * valid JSON, a field cannot be converted, or Operation is not exactly "Create" or "Delete".
 */
using NLog;
using Newtonsoft.Json.Linq;
using System;

namespace McuRouter
{
    public class OnBoardUICommand
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public string Operation { get; set; } = null!; // Possible values: "Create", "Delete"
        public string? McuId { get; set; }
        public string? State { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTimeOffset RequestExpiration { get; set; }

        public static OnBoardUICommand? Parse(string value)
        {
            try
            {
                JObject obj = JObject.Parse(value);
                OnBoardUICommand cmd = new OnBoardUICommand
                {
                    Operation = (string)obj["Operation"],
                    McuId = (string)obj["McuId"],
                    State = (string)obj["State"],
                    ErrorMessage = (string)obj["ErrorMessage"],
                    RequestExpiration = (DateTimeOffset)Convert.ToDateTime(obj["RequestExpiration"]),
                };
                if (cmd.Operation != "Create" && cmd.Operation != "Delete")
                    throw new Exception("Invalid Operation: " + cmd.Operation);
                return cmd;
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
            }
            return null;
        }

        public override string ToString()
        {
            JObject j = new JObject();
            j.Add("Operation", Operation);
            j.Add("McuId", McuId);
            j.Add("State", State);
            j.Add("ErrorMessage", ErrorMessage);
            j.Add("RequestExpiration", RequestExpiration);
            return j.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
