/*
 * Models one call history event: its call history id, timestamp, state and two parameter maps, one
 * of unsigned integers and one of strings, plus text forms for logging. The string forms walk the
 * parameter names reported by NAPI and read each value from Params, while ToCDRString and the
 * trace line print Params directly. Lookups never throw on a missing name.
 */
using _3cxpscomcpp2;
using _BRIVOLIA.Logger;

namespace CallHistoryReceiver
{
    public class CHEventState
    {
        public enum State
        {
            unknown         = 0,

            /// <summary>
            /// Only setup and fail have explicit small values. call_network, call_disconnect and
            /// call_terminated follow on as 3, 4 and 5, while bridged and transfer sit at 100 and
            /// 200.
            /// </summary>
            call_setup      = 1,
            call_fail       = 2,
            call_network,
            call_disconnect,
            call_terminated,
            call_bridged    = 100,

            call_transfer   = 200,
        }
    }

    public interface ICHEvent
    {
        string CallHistId { get; set; }
        Dictionary<string, ulong> IntParams { get; }
        Dictionary<string, string> Params { get; }
        DateTime Timestamp { get; set; }
        CHEventState.State StateEvent { get; set; }

        string GetFullString();
        bool GetIntParam(string name, out ulong val);
        string GetStringParam(string name);
        string ToString();
        void TraceEvent(string msg = "{0}");
    };

    public class CHEvent : ICHEvent
    {
        public string CallHistId              { get; set; }    = "";
        public Dictionary<string, ulong> IntParams { get; }    = new();
        public Dictionary<string, string> Params   { get; }    = new();
        /// <summary>
        /// Timestamp holds the local time at creation until something sets it.
        /// </summary>
        public DateTime Timestamp             { get; set; }    = DateTime.Now;
        public CHEventState.State StateEvent  { get; set; }    = CHEventState.State.unknown;

        public CHEvent()
        {
            CallHistId = "";
            IntParams = new Dictionary<string, ulong>();
            Params = new Dictionary<string, string>();
            StateEvent = CHEventState.State.unknown;
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// Returns whether the name exists; when it does not, val is 0 because TryGetValue writes
        /// the type's default.
        /// </summary>
        public bool GetIntParam(string name, out ulong val)
        {
            val = 0;
            return IntParams.TryGetValue(name, out val);
        }

        public string GetStringParam(string name)
        {
            string val = "";
            Params.TryGetValue(name, out val!);
            return val;
        }
        
        public override string ToString()
        {
            string prms = "";
            for(int i=0; i<NAPI.psc_track_get_string_param_count(); ++i)
            {
                string name = NAPI.psc_track_get_string_param_name(i);
                prms = prms + name + "={" + GetStringParam(name) + "}; ";
            }
            
            return $"eventid={NAPI.psc_track_get_event_id()}; state={(int)StateEvent}; callHistId={CallHistId}; timestamp={Timestamp}; {prms}";
        }
        
        public void TraceEvent(string msg = "{0}")
        {
            // The id is right-aligned in 6 characters, the state in 3 and the call history id in
            // 32, which keeps trace lines in columns.
            const string align = "ANS_STA_TRK_EVENT#={0,6}  state={1,3} callHistId={2,32} {3}";
            string trace = String.Format(align, (int)NAPI.psc_track_get_event_id(), 
                (int)StateEvent, 
                CallHistId, 
                this.ToCDRString());
            ExecLog.Log(new ExecLog.Category("OPERATIONAL", 5), $"[Event] {trace}");
        }
        
        public string ToCDRString()
        {
            // Joins every Params entry as key=value followed by a space, in the dictionary's
            // enumeration order. So entries a=1 and b=2 yield "a=1 b=2 ", and an empty map yields
            // an empty string.
            return string.Concat(Params.Select(row => $"{row.Key}={row.Value} "));
        }

        public string GetFullString()
        {
            string prms = "";
            for (int i = 0; i < NAPI.psc_track_get_string_param_count(); ++i)
            {
                string name = NAPI.psc_track_get_string_param_name(i);
                prms = prms + name + "={" + GetStringParam(name) + "}; ";
            }

            string trace = $"*     timestamp   = {Timestamp}\n" +
                           $"*     event id    = {NAPI.psc_track_get_event_id()}\n" +
                           $"*     event state = {(int)StateEvent}\n" +
                           $"*     callHistId  = {CallHistId}\n {prms}";

            return trace;
        }

    }
}
