/*
 * Builds an insert of one unanswered polling attempt into callcent_ag_dropped_calls. The statement
 * and its parameter definitions are created once, on first use, and Lazy's default mode makes that
 * creation thread-safe. Each GetCommand call clones this template and sets this record's values on
 * the clone, so records never share parameter values.
 */
using Npgsql;
using NpgsqlTypes;
using System;

namespace _BRIVOLIA.QueueManager
{
    public class PollCallRecord : ICommandProvider
    {
        static readonly Lazy<NpgsqlCommand> _commandLazy = new Lazy<NpgsqlCommand>(() =>
        {
            // Placeholders are named, so values are bound by parameter name and the order of Add
            // calls need not match the column list.
            var command = new NpgsqlCommand("insert into callcent_ag_dropped_calls (q_num,ag_num,time_start,time_end,reason_noanswercode,reason_noanswerdesc,call_history_id,q_call_history_id,ts_polling) VALUES (:q_num,:ag_num,:time_start,:time_end,:reason_noanswercode,:reason_noanswerdesc,:call_history_id,:q_call_history_id,:ts_polling);");
            var parameters = command.Parameters;
            parameters.Add(new NpgsqlParameter("q_num", NpgsqlDbType.Varchar));
            parameters.Add(new NpgsqlParameter("ag_num", NpgsqlDbType.Varchar));
            parameters.Add(new NpgsqlParameter("time_start", NpgsqlDbType.TimestampTz));
            parameters.Add(new NpgsqlParameter("time_end", NpgsqlDbType.TimestampTz));
            parameters.Add(new NpgsqlParameter("ts_polling", NpgsqlDbType.Interval));
            parameters.Add(new NpgsqlParameter("reason_noanswercode", NpgsqlDbType.Integer));
            parameters.Add(new NpgsqlParameter("reason_noanswerdesc", NpgsqlDbType.Varchar));
            parameters.Add(new NpgsqlParameter("call_history_id", NpgsqlDbType.Varchar));
            parameters.Add(new NpgsqlParameter("q_call_history_id", NpgsqlDbType.Varchar));
            return command;
        });

        internal string agent_dn { get; set; }
        internal string dialed_number { get; set; }
        internal DateTime timeStart { get; set; }
        internal DateTime timeEnd { get; set; }
        internal int reject_code { get; set; }
        internal string reject_text { get; set; }

        internal string poll_chid { get; set; }
        internal string qcall_chid { get; set; }
        internal string QueueNumber { get; set; }

        public NpgsqlCommand GetCommand()
        {
            var result = _commandLazy.Value.Clone();
            var parameters = result.Parameters;
            // Null strings are written as empty strings, so these text columns never receive NULL
            // from this record.
            parameters["q_num"].Value = QueueNumber ?? "";
            parameters["ag_num"].Value = agent_dn ?? "";
            // Converted to UTC, where an Unspecified kind counts as local time, then cut to whole
            // seconds by integer division on ticks. For example, 10:15:30.750 UTC is stored as
            // 10:15:30.
            parameters["time_start"].Value = DateTime.SpecifyKind(new DateTime(timeStart.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            parameters["time_end"].Value = DateTime.SpecifyKind(new DateTime(timeEnd.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            // Uses the untruncated times: a start of 10:00:00.400 and an end of 10:00:12.900 give
            // a 12.5-second interval, while the stored timestamps are 12 seconds apart.
            parameters["ts_polling"].Value = timeEnd - timeStart;
            parameters["reason_noanswercode"].Value = reject_code;
            parameters["reason_noanswerdesc"].Value = reject_text ?? "";
            parameters["call_history_id"].Value = poll_chid ?? "";
            parameters["q_call_history_id"].Value = qcall_chid ?? "";
            return result;
        }
    }
}
