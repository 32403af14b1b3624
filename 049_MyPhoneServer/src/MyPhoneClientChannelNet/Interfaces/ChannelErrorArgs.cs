/*
 * Event data for channel failures: a text message plus the exception and request involved, either
 * of which may be null.
 */
using ProtoBuf;

namespace MyPhoneClientChannelNet.Interfaces
{
    public class ChannelErrorArgs
    {
        public ChannelErrorArgs(string message, System.Exception exception, IExtensible request)
        {
            Message = message;
            Exception = exception;
            Request = request;
        }

        public override string ToString()
        {
            // With an exception present, its full text, stack trace included, replaces the
            // message.
            if(Exception == null) return Message;
            return Exception.ToString();
        }

        public string Message { get; }
        public System.Exception Exception { get; }
        public IExtensible Request { get; }
    }
}
