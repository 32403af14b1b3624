/*
 * Declares the contract of one call history event: its call history id, timestamp, state and two
 * parameter maps, one of unsigned integers and one of strings, plus text forms for logging.
 */

namespace CallHistoryReceiver
{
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
}
