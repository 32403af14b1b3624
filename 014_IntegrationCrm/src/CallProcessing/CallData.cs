/*
 * One external call as it is journaled: number, direction and outcome, times, contact, queue, the
 * extensions that took part (the one that answered is the call's agent) and the recording.
 */
using Integration.Crm.Engine;

namespace Integration.Crm.CallProcessing
{
    internal sealed class CallData : IDisposable
    {
        private readonly List<string> _extensions = new();
        private string? _connectedExtension;

        public string CallHistoryId { get; set; } = "";
        public CallType CallType { get; set; }
        public DateTime StartDt { get; set; }
        public DateTime EstablishedDt { get; set; }
        public DateTime EndDt { get; set; }
        public string Number { get; set; } = "";
        public string QueueExtension { get; set; } = "";
        public string? ContactName { get; set; }
        public string? ContactRawData { get; set; }
        /// <summary>Cancels the call's contact lookup when the call ends.</summary>
        public CancellationTokenSource? Cancellation { get; set; }
        public int? RecordingId { get; set; }
        /// <summary>True once an extension of the call was recorded while talking.</summary>
        public bool HasRecording { get; private set; }

        /// <summary>
        /// The agent: the extension that answered, else the first one still on the call, else "".
        /// </summary>
        public string Extension
        {
            get
            {
                lock (_extensions)
                    return _connectedExtension ?? _extensions.FirstOrDefault() ?? "";
            }
        }

        public void AddExtension(string number, bool recording)
        {
            lock (_extensions)
            {
                if (!_extensions.Contains(number))
                    _extensions.Add(number);
                HasRecording |= recording;
            }
        }

        public void RemoveExtension(string number)
        {
            lock (_extensions)
                _extensions.Remove(number);
        }

        public void SetConnectedToExtension(string number)
        {
            lock (_extensions)
                _connectedExtension = number;
        }

        public void Dispose() => Cancellation?.Dispose();
    }
}
