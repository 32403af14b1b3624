/*
 * Joins a call's contact lookup with the end of the call: whichever comes second hands the call,
 * with the contact found, on for journaling.
 */
namespace Integration.Crm.CallProcessing
{
    internal sealed class ContactLookupState
    {
        private readonly object _lock = new();
        private string? _localName;
        private bool _complete;
        private string _contactName = "";
        private string _contactRawData = "";
        private CallData? _callData;

        /// <summary>The name the local lookup found, used when the CRM names no one.</summary>
        public void SetContactName(string? contactName)
        {
            lock (_lock)
                _localName = contactName;
        }

        /// <summary>
        /// The lookup has finished; returns the call when it has already ended (it is then ready
        /// to report), else null.
        /// </summary>
        public CallData? SetComplete(string contactName, string contactRawData)
        {
            lock (_lock)
            {
                _complete = true;
                _contactName = contactName;
                _contactRawData = contactRawData;
                if (_callData == null)
                    return null;
                Apply(_callData);
                return _callData;
            }
        }

        /// <summary>
        /// The call has ended; returns true while the lookup is still running (the call is kept
        /// and comes back from SetComplete), false when the contact is already on the call.
        /// </summary>
        public bool SetCallData(CallData callData)
        {
            lock (_lock)
            {
                if (_complete)
                {
                    Apply(callData);
                    return false;
                }
                _callData = callData;
                return true;
            }
        }

        private void Apply(CallData callData)
        {
            var name = !string.IsNullOrEmpty(_contactName) ? _contactName : _localName;
            if (!string.IsNullOrEmpty(name))
                callData.ContactName = name;
            if (!string.IsNullOrEmpty(_contactRawData))
                callData.ContactRawData = _contactRawData;
        }
    }
}
