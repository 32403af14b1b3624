/*
 * Writes a flow's log lines through the call's log (ICall Trace/Debug/Info/Warn/Error/Critical),
 * each prefixed with the flow's log header and the label of the writer (component, prompt queue,
 * cache), so lines of one call and one step can be told apart. A format with arguments is
 * formatted as string.Format does; a line without arguments is written as it is.
 */
namespace CallFlow.CFD
{
    public class LogFormatter
    {
        private readonly ICall myCall;
        private readonly string prefix;

        public LogFormatter(ICall myCall, string logHeader, string label)
        {
            this.myCall = myCall;
            prefix = (string.IsNullOrEmpty(logHeader) ? string.Empty : logHeader + " - ") + label + " - ";
        }

        private string Format(string format, object[] args) =>
            prefix + (args == null || args.Length == 0 ? format : string.Format(format, args));

        public void Trace(string format, params object[] args) => myCall?.Trace("{0}", Format(format, args));

        public void Debug(string format, params object[] args) => myCall?.Debug("{0}", Format(format, args));

        public void Info(string format, params object[] args) => myCall?.Info("{0}", Format(format, args));

        public void Warn(string format, params object[] args) => myCall?.Warn("{0}", Format(format, args));

        public void Error(string format, params object[] args) => myCall?.Error("{0}", Format(format, args));

        public void Critical(string format, params object[] args) => myCall?.Critical("{0}", Format(format, args));
    }
}
