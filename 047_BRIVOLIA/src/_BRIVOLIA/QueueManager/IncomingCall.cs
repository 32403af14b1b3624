/*
 * Wraps one external caller's connection so queue logic can play audio to it and transfer or
 * reject it, and turns phone-system updates into events. Update, ProcessStatistics and Delete are
 * fed from the connection and statistics streams. They refresh Info, detect establishment through
 * a dialog statistics record, extract newly typed digits, and report finished prompts and transfer
 * outcomes. Polling calls made for the caller are tracked in a concurrent map, and termination
 * waits until the delete has arrived and the last polling call is gone. OnTerminated fires at most
 * once and carries the Failure set last by Reject or FirePickUp, or the cancelled default.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using SOLLAVEX.Configuration;
using _BRIVOLIA.QueueManager.Misc;
using _BRIVOLIA.QueueManager.QmInterfaces;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.ExtensionUtils;


namespace _BRIVOLIA.QueueManager
{
    /// <summary>
    /// Represents External Incoming call. Can be re-routed or rejected.
    /// </summary>
    public class IncomingCall
    {
        private bool _terminated = false;
        private bool _established = false;
        /// <summary>
        /// Set once the connection's delete arrives; RemoveFromPolling then finishes termination
        /// and removal when the last poll leaves.
        /// </summary>
        internal bool _deleteReceived = false;
        private readonly ILogger<IncomingCall> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IPhoneSystem phoneSystem;
        private readonly IOmCallsManager omCallsManager;
        /// <summary>
        /// Counter behind GetPromptId; the first id handed out is 1.
        /// </summary>
        private int _play_id;
        /// <summary>
        /// Started by Transfer and cancelled once the statistics report that the transfer is under
        /// way.
        /// </summary>
        private TimedoutAction _dialingGuard;

        public string CallGUID => Connection.ID.ToString();

        public string TicketId { get; set; }

        /// <summary>
        /// Provides basic information about external caller
        /// </summary>
        public OmCallInfo Info { get; private set; }
        public int CallID { get; private set; }
        public bool IsDNA { get; private set; }

        internal ActiveConnection Connection { get; private set; }
        /// <summary>
        /// Dialog key taken from the connection's data; every audio and transfer request addresses
        /// the call with it.
        /// </summary>
        internal string SipDialogSetId { get { return Connection["sip_dialog_set_id"]; } }

        public event Action<IncomingCall> OnRinging;
        public event Action<IncomingCall> OnEstablished;
        public event Action<IncomingCall, Failure> OnTerminated;
        public event Action<IncomingCall, Dtmf> OnDTMF;
        public event Action<IncomingCall, int> OnAudioPlayed;
        public event Action<IncomingCall, Failure> OnTransferFailed;
        public event Action<IncomingCall, ActiveConnection> OnPickedUp;

        /// <summary>
        /// Reported by OnTerminated unless Reject or FirePickUp replaces it first.
        /// </summary>
        private Failure _failure = new Failure(487, "Cancelled");
        private readonly ConcurrentDictionary<string, PollingOmCall> _pollingCalls = new();
        /// <summary>
        /// Last cumulative dtmf statistics string seen, used so that only newly added digits are
        /// raised.
        /// </summary>
        private string _dtmf = "";

        internal IncomingCall(ILoggerFactory loggerFactory, IPhoneSystem phoneSystem, IOmCallsManager omCallsManager, ActiveConnection ac, string ticket, bool route)
        {
            this.loggerFactory = loggerFactory;
            this.phoneSystem = phoneSystem;
            // This constructor treats the call as established from the start and never checks for
            // a callback, so IsCallBack stays false.
            _established = true;
            TicketId = ticket;
            logger = loggerFactory.CreateLogger<IncomingCall>();
            this.omCallsManager = omCallsManager;
            Connection = ac;
            CallID = ac.CallID;
            Info = new OmCallInfo(Connection);
        }

        internal IncomingCall(ILoggerFactory loggerFactory, IPhoneSystem phoneSystem, IOmCallsManager omCallsManager, ActiveConnection ac, string ticket)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<IncomingCall>();
            this.phoneSystem = phoneSystem;
            this.omCallsManager = omCallsManager;

            TicketId = ticket;
            Connection = ac;
            CallID = ac.CallID;

            // A call counts as a callback when another party on it has the DN number QCB.
            IsCallBack = ac.OtherCallParties.Any(x => x.DN.Number == "QCB");

            if (IsCallBack)
            {
                foreach (var existingCall in omCallsManager.GetIncomingCallByCallId(ac.CallID))
                {
                    // Only one incoming leg per CallID keeps the callback flag: if a call with a
                    // different ticket already has it, this one becomes a plain call.
                    if (existingCall.TicketId != TicketId && existingCall.IsCallBack)
                    {
                        logger.LogTrace("IsCallback is reset to false.AC.ID={AcId}. Found Incoming callback call: AC.ID={ConnectionId}, Ticket={TicketId}",
                            ac.ID,
                            existingCall.Connection.ID,
                            existingCall.TicketId
                        );            
                        IsCallBack = false;
                        break;
                    }
                }
            }

            logger.LogTrace("IncomingCall.ctor(). {Call}", this);

            if (IsCallBack)
            {
                // Callback callers get their display data from statistics stored under the ticket.
                // Without those statistics Info is marked unpopulated, which keeps TryEstablish
                // from acting until UpdateCallbackInfo supplies the data.
                Statistics st = omCallsManager.GetStoredStats(ticket);
                if (st != null)
                {
                    UpdateCallbackInfo(st);
                }
                else
                {
                    Info = new OmCallInfo(Connection) { Populated = false };
                }
            }
            else
            {
                Info = new OmCallInfo(Connection);
            }
        }

        public override string ToString()
        {
            return $"IncomingCall[Ticket:{TicketId}, AC.ID:{Connection.ID}, CallId:{CallID}, LegId:{Connection.CallConnectionID}, IsDNA={IsDNA}, IsCallBack={IsCallBack}, polls={_pollingCalls.Count}]";
        }

        internal void UpdateCallbackInfo(Statistics stat) {
            // Any value other than "1" leaves IsRecOpt false rather than null.
            IsRecOpt = stat["pv_recopt"] == "1";
            Info = new OmCallInfo
            {
                PeerDispName = stat["display_name"],
                ToUser = stat["queue"],
                PeerUser = stat["destination"],
                Populated = true
            };
            logger.LogTrace("IncomingCall.UpdateCallbackInfo({Info}): {Call}", Info, this);
            // The stored statistics are consumed here, so a later lookup for this ticket finds
            // none.
            omCallsManager.ForgetStoredStats(TicketId);
        }

        internal void UpdateInfo()
        {
            // Callback Info comes from stored statistics, so it is not rebuilt from the
            // connection; only establishment is retried.
            if (IsCallBack)
            {
                TryEstablish();
                return;
            }
            var info = new OmCallInfo(Connection);
            // An unpopulated reading is ignored: the previous Info is kept and establishment is
            // not attempted.
            if (info.Populated)
            {
                if (!info.Equals(Info))
                {
                    if (logger.IsEnabled(LogLevel.Trace))
                    {
                        logger.LogTrace("Info is changed for call {Data}. NewInfo={NewInfo}, OldInfo={OldInfo}", ToString(), info, Info);
                    }
                    Info = info;
                }
                // Even if the info is not changed, the call may have been established meanwhile
                TryEstablish();
            }
            return;
        }

        private void TryEstablish()
        {
            // Establishes at most once, only with populated Info, and not after the call has
            // become IsDNA through Transfer or a 486 Reject.
            if (!_established && Info.Populated && !IsDNA)
            {
                using var st = phoneSystem.CreateStatistics("S_QCALLDIALOG", SipDialogSetId);
                // ID 0 means no dialog record exists yet, so the call stays unestablished and a
                // later update retries.
                if (st.ID == 0) return;
                logger.LogTrace("IncomingCall.TryEstablish() performs establish. {Call}", this);
                // The flag is set before OnEstablished is raised, so a handler that re-enters here
                // does not raise it again.
                _established = true;
                OnEstablished?.Invoke(this);
            }
        }

        internal void Update(SOLLAVEX.Configuration.ActiveConnection ac)
        {
            logger.LogTrace("IncomingCall.Update(). {Call}", this);
            // After a transfer or a 486 reject the stored connection is frozen and updates are
            // ignored.
            if (IsDNA)
            {
                return;
            }
            Connection = ac;
            UpdateInfo();
            if (ac.Status == ConnectionStatus.Ringing)
            {
                // Fires on every update that still reports Ringing, not only on the first one.
                OnRinging?.Invoke(this);
            }
            else if (!_established && ac.Status == ConnectionStatus.Connected)
            {
                TryEstablish();
            }
        }

        public bool IsCallBack { get; private set; }

        /// <summary>
        /// None when inquery isn't done or isn't successfull
        /// </summary>
        public bool? IsRecOpt { get; private set; }

        /// <summary>
        /// Returns true when the caller may discard the call now. Returns false when the call has
        /// already terminated or polling calls still have to finish, in which case
        /// RemoveFromPolling completes the work.
        /// </summary>
        internal bool Delete(SOLLAVEX.Configuration.ActiveConnection ac)
        {
            logger.LogTrace("IncomingCall.Delete(). {Call}", this);
            _deleteReceived = true;
            if (!_terminated)
            {
                var opposites = ac.OtherCallParties;
                if (IsDNA)
                {
                    // For IsDNA calls termination always fires, but removal still waits until no
                    // polls are outstanding.
                    FireTerminated(_failure);
                    return _pollingCalls.IsEmpty;
                }
                else if (opposites.Length == 0 || opposites.All(x => x.Status != ConnectionStatus.Connected))
                {
                    // No other party is connected, so the polls are cancelled and the call ends at
                    // once.
                    CancelAllPolling();
                    FireTerminated(_failure);
                    return true;
                }
                else
                {
                    var inCalls = omCallsManager.GetIncomingCallByTicket(TicketId);
                    if (inCalls.Count() > 1)
                    {
                        logger.LogTrace("Detected new incoming call with the same ticket {TicketId}. {Call}", TicketId, this);

                        // Another call holding this ticket takes over, so this one ends and the
                        // replacement gets a chance to establish.
                        var newCall = inCalls.First(x => x != this);
                        CancelAllPolling();
                        FireTerminated(_failure);
                        newCall.TryEstablish();
                        return true;
                    }
                    // With connected parties and no other call for the ticket, the call ends only
                    // if nothing is polling; otherwise false is returned.
                    if (_pollingCalls.IsEmpty)
                    {
                        FireTerminated(_failure);
                        return true;
                    }
                }
            }
            return false;
        }

        internal void ProcessStatistics(SOLLAVEX.Configuration.Statistics confObject, Record_Action act)
        {
            // A deleted statistics record carries nothing to process.
            if (act == Record_Action.Delete)
            {
                return;
            }
            if (!_established)
            {
                TryEstablish();
            }

            // The dtmf field accumulates every digit: if it read "12" and now reads "123", only
            // '3' is raised, while a value that does not extend the old one, such as "9", is
            // raised in full.
            string dtmfs = confObject["dtmf"];
            if (string.IsNullOrEmpty(dtmfs))
            {
                // An empty field resets the baseline, so the next digits are all treated as new.
                this._dtmf = "";
            }
            else
            {
                if (this._dtmf != dtmfs)
                {
                    char[] codes = dtmfs.ToCharArray();
                    if (dtmfs.StartsWith(this._dtmf, StringComparison.Ordinal))
                        codes = dtmfs[_dtmf.Length..].ToCharArray();
                    this._dtmf = dtmfs;

                    foreach (char c in codes)
                    {
                        OnDTMF?.Invoke(this, new Dtmf() { code = c });
                    }
                }
            }

            // A numeric prompt field reports that prompt id as played.
            if (int.TryParse(confObject["prompt"], out int id))
            {
                OnAudioPlayed?.Invoke(this, id);
            }

            var xfer_state = confObject["bxfer_state"];
            if (xfer_state == "transferring")
            {
                // The transfer has started, so the dialing guard is stopped before it can reject
                // the call.
                _dialingGuard?.Cancel();
                _dialingGuard = null;
                logger.LogTrace("DNA Transfer initiated. {Call}", this);
            }
            else if (xfer_state == "transfer_failed" || xfer_state == "hold_failed")
            {
                logger.LogTrace("DNA Transfer failed with result:{XferResult}. {Call}", xfer_state, this);
                // A failed transfer or hold ends in a 480 reject.
                Reject(480, "Unavailable. Transfer initiation failure");
            }
        }

        internal void FireTerminated(Failure f)
        {
            // The flag is checked and set under the lock so that concurrent paths raise
            // OnTerminated only once; the event itself runs outside the lock.
            lock(this) {
                if (_terminated) return;
                _terminated = true;
            }
            logger.LogTrace("IncomingCall.FireTerminated({Code},{Text}). {Call}", f.code, f.text, this);
            OnTerminated?.Invoke(this, f);
        }

        internal void FirePickUp(ActiveConnection ac)
        {
            // From now on, termination is reported as a successful transfer.
            _failure = new Failure(202, "Transfer OK");
            OnPickedUp?.Invoke(this, ac);
        }

        internal void AddToPolling(PollingOmCall call)
        {
            // If a polling call is already registered under the same CallGUID, it is kept and the
            // new one is ignored.
            _ = _pollingCalls.TryAdd(call.CallGUID, call);
        }

        internal void RemoveFromPolling(PollingOmCall call, bool established)
        {
            logger.LogTrace("IncomingCall.RemoveFromPolling() pc.CallGUID={A}, IncomingCall={B}", call.CallGUID, CallGUID);
            // Only removing the last polling call triggers the follow-up; removing an unknown GUID
            // does nothing.
            if (_pollingCalls.TryRemove(call.CallGUID, out _) && _pollingCalls.IsEmpty)
            {
                // Terminates if the delete arrived earlier or if the removed poll was established;
                // FireTerminated ignores repeats.
                if (_deleteReceived && !_terminated || established)
                {
                    FireTerminated(_failure);
                }
                if (_deleteReceived)
                {
                    // The call is unregistered from the calls manager only after the delete, so a
                    // live caller without polls stays tracked.
                    omCallsManager.Remove(this);
                }
            }
        }

        internal PollingOmCall GetPollingCallById(string id)
        {
            return _pollingCalls.TryGetValue(id, out var pc) ? pc : null;
        }

        public int GetPromptId()
        {
            lock (this)
            {
                // Incremented under the lock so that concurrent players get distinct ids.
                return ++_play_id;
            }
        }

        public void PlayMusic()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                ["sip_dialog_id"] = SipDialogSetId,
                ["method"] = "play_moh"
            };
            // Music starts through a play_moh service request addressed to the connection's DN and
            // dialog.
            phoneSystem.ServiceCall(Connection.DN.Number, parameters);
        }

        public void StopMusic()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                { "sip_dialog_id", SipDialogSetId },
                { "method", "play_moh" },
                { "yesno", "0" }
            };
            // The same request with yesno set to 0 stops the music.
            phoneSystem.ServiceCall(Connection.DN.Number, parameters);
        }

        public void PlayForeground(int id, params string[] files)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                ["sip_dialog_id"] = SipDialogSetId,
                ["method"] = "play_prompt"
            };
            bool hasContent = false;
            for (int i = 0; i < files.Length; i++)
            {
                if (!string.IsNullOrEmpty(files[i]))
                {
                    // Non-empty files are keyed by their original index, so { "a", "", "b" }
                    // yields file000 and file002.
                    parameters["file" + i.ToString("D03")] = files[i];
                    hasContent = true;
                }
            }
            parameters["prompt_id"] = id.ToString();
            if (hasContent)
            {
                phoneSystem.ServiceCall(Connection.DN.Number, parameters);
            }
            else
            {
                // With nothing to play, no request is sent and completion is reported at once, so
                // logic that waits for the prompt still advances.
                OnAudioPlayed?.Invoke(this, id);
            }
        }

        public bool Reject(int code, string text)
        {
            logger.LogTrace("IncomingCall.Reject({Code}, {Text}). {Call}", code, text, this);
            if (!_terminated)
            {
                if (code == 486)
                {
                    // Only 486 marks the call IsDNA, which stops later Update and TryEstablish
                    // handling.
                    IsDNA = true;
                }
                // Stored for the OnTerminated event that Delete raises later; termination is not
                // raised here.
                _failure = new Failure(code, text);

                try
                {
                    Connection.Drop(PhoneSystem.DropRingingAction.Passthrough);
                }
                catch
                {
                    // A failed drop is only logged, and the method still returns true.
                    logger.LogTrace("Connection.Drop() has failed for incoming connection. {Call}", this);
                }
                return true;
            }
            // Returns false once the call has terminated.
            return false;
        }

        public void SetAttachedData(string key, string value)
        {
            Connection.AttachConnectionData(new Dictionary<string, string>() { { key, value } });
        }

        public void StopAudio()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                ["sip_dialog_id"] = SipDialogSetId,
                ["method"] = "play_prompt"
            };
            // Sends play_prompt with no file entries and no prompt id.
            phoneSystem.ServiceCall(Connection.DN.Number, parameters);
        }

        public bool Transfer(string number)
        {
            // Set before the request, so connection updates are ignored from here on even if the
            // request throws.
            IsDNA = true;

            try
            {
                // A guard built to run the 480 Reject after 5000; ProcessStatistics cancels it
                // when bxfer_state reports transferring.
                _dialingGuard = new TimedoutAction(loggerFactory.CreateLogger<TimedoutAction>(), $"InCall.{CallID}", 
                    () => Reject(480, "Unavailable. Transfer initiation failure"), 5000);
                logger.LogTrace("IncomingCall.Transfer({Number}). {Call}", number, this);
                Dictionary<string, string> parameters = new Dictionary<string, string>()
                {
                    ["sip_dialog_id"] = SipDialogSetId,
                    ["method"] = "blind_transfer",
                    ["dest"] = number
                };
                phoneSystem.ServiceCall(Connection.DN.Number, parameters);
                return true;
            }
            catch(Exception ex)
            {
                LogMessages.Exception(logger, $"IncomingCall.Transfer({number}). {ToString()}", ex);
                _dialingGuard?.Cancel();
                _dialingGuard = null;
                // A failure to send the request is reported through OnTransferFailed and returns
                // false, while IsDNA stays set.
                OnTransferFailed?.Invoke(this, new Failure(480, "Unavailable. Transfer initiation failure"));
                return false;
            }
        }

        private void CancelAllPolling()
        {
            foreach (var kv in _pollingCalls)
            {
                // Each polling call is cancelled before the map is cleared, so later
                // RemoveFromPolling calls find nothing to remove.
                kv.Value?.Cancel();
            }
            _pollingCalls.Clear();
        }
    }
}
