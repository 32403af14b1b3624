/*
 * Turns phone-system call events into stored reporting data. AddEvents groups raw events into
 * JoinedCall objects by call history id, and ProcessFlows processes those groups and saves the
 * ones that are complete. ProcessData takes a batch of finished calls and their CDRs, rebuilds
 * each call's flow through CDRCallFlowBuilder, and then writes the call, participants, segments,
 * recordings and per-extension history rows, using one transaction per call. Several pieces of
 * state live across calls: billing rates and dial-code prefixes read from phone-system parameters,
 * a CRM contact cache filled by an event, a map that pairs quality reports with call ids, and the
 * last call's CDRs, which are kept so recordings that arrive later can still be bound.
 */
using _BRIVOLIA.CallHistory;
using DNType = _BRIVOLIA.CallHistory.DNType;
using _BRIVOLIA.Recordings;
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Npgsql;
using Npgsql.Access;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.Json;
using CallHistoryReceiver.Metadata;
using SOLLAVEX.Configuration;


namespace CallHistoryReceiver
{
    /// <summary>
    /// Holds long-lived state, so one instance is expected to serve many ProcessData and
    /// ProcessFlows calls; Dispose must run to detach it from the static CRM event and the
    /// phone-system update event.
    /// </summary>
    internal class CallFlowParser : ICallFlowParser, IJoinedProperty, IDisposable
    {
        private readonly IRecordingsFactory _recordingsFactory;
        /// <summary>
        /// Called once per ProcessData batch; the saver it returns owns the transactions for every
        /// call in that batch and is disposed asynchronously when the batch ends.
        /// </summary>
        private readonly Func<IDBSaver> dbSaverFactory;
        /// <summary>
        /// Creates a new JoinedCall seeded with one call history id; used whenever an id belongs to
        /// no existing group.
        /// </summary>
        private readonly Func<string, JoinedCall> _joinedCallFactory;
        /// <summary>
        /// The value of the CDR_DEBUG parameter; when it is enabled, every reported CDR is traced
        /// as JSON before it is processed.
        /// </summary>
        private readonly IntParameter _debug;
        /// <summary>
        /// Used only by LinkQualityReport, which updates quality and history rows directly, outside
        /// the per-call transactions of the saver.
        /// </summary>
        private readonly IDbOperationAsync _database;
        /// <summary>
        /// Sentinel stored in _history2call when a discard notice arrives before the call has a
        /// database id; ProcessData then drops the report instead of linking it.
        /// </summary>
        private const int CALL_QUALITY_DISCARD = -1;
        /// <summary>
        /// Sentinel stored when a quality report arrives before its call is saved; the checks for
        /// values greater than zero are how a real call id is told apart from these sentinels.
        /// </summary>
        private const int CALL_QUALITY_SAVE = 0;

        public IPhoneSystem _PhSys { get; set; }

        public IDBAccess DB { get; }

        public CDR_Recorder _cdr_rec { get; set; }

        /// <summary>
        /// The call groups that are still being assembled; ProcessFlows removes a group once it has
        /// been saved, and MergeCalls removes a group once it has been folded into another.
        /// </summary>
        public List<JoinedCall> _joined { get; set; } = new List<JoinedCall>();

        /// <summary>
        /// A single builder serves every call; ProcessData passes the billing code and tables to it
        /// on each Build call.
        /// </summary>
        private readonly CDRCallFlowBuilder cdrCallFlowBuilder = new CDRCallFlowBuilder();
        /// <summary>
        /// The reported CDRs that share the most recent call history id, kept across ProcessData
        /// batches so that recordings which arrive later can be attached to their segments.
        /// </summary>
        private readonly List<CDR> cdrListToCheckForUnboundRecs = new ();
        /// <summary>
        /// Empty until the first call has been processed, so the clearing step at the end of
        /// ProcessCall is skipped for that first call.
        /// </summary>
        private string lastCallHistoryId = "";
        /// <summary>
        /// Call history id, then caller number, then CRM info; written by the CRM event and read
        /// during saving, so every access takes a lock on the dictionary.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, CRMInfo>> _crmInfoList = new ();
        /// <summary>
        /// Meeting point between saved calls and quality messages: it holds either a call id
        /// waiting for its report or a save/discard sentinel waiting for its call, whichever side
        /// arrives first.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _history2call = new ();

        private static readonly HashSet<Task> _runnedTasks = new HashSet<Task>();

        /// <summary>
        /// Static and shared by every instance; each Prefix is filled from the parameter named in
        /// the first argument, and the second value is written out as the caller number or the
        /// service-code name whenever a dialed number starts with that prefix.
        /// </summary>
        internal static DialCodesInfo[] _DialCodes = {
            new("SETAVAILABLE", "DND Off"),
            new("SETAWAY", "DND On"),
            new("LOGGEDINQUEUE", "QLogIN"),
            new("LOGGEDOUTQUEUE", "QLogOUT"),
            new("DIALCODEOUTOFFICE", "HoursOverride"),
            new("DIALCODEPROFILE", "ProfileSwitch"),
        };

        /// <summary>
        /// Prefixed billing rates rebuilt by LoadBilling; FindBilling chooses the longest prefix in
        /// this list that matches the dialed number.
        /// </summary>
        public List<BillingInfo> _Billing { get; set; } = new List<BillingInfo>();

        /// <summary>
        /// The constructor subscribes to the static CRM event and then loads dial codes and billing
        /// at once, so the object is ready for use as soon as it is constructed.
        /// </summary>
        public CallFlowParser(
            IPhoneSystem phsys,
            Func<string, JoinedCall> joinedCallFactory,
            IDBAccess dbAccess,
            IRecordingsFactory recordingsFactory,
            ApplicationConfiguration applicationConfiguration,
            Func<IDBSaver> dbSaverFactory,
            IDbOperationAsync db)
        {
            _recordingsFactory = recordingsFactory;
            this.dbSaverFactory = dbSaverFactory;
            _joinedCallFactory = joinedCallFactory;
            
            _PhSys = phsys;
            DB = dbAccess;
            
            // The CDR recorder is built from the same phone system and configuration; ProcessCall
            // writes to it only when it is enabled.
            _cdr_rec = new(phsys, applicationConfiguration);

            // Quality Monitoring
            _database = db;
            
            _debug = new IntParameter("CDR_DEBUG", phsys);

            CrmContactForCall.OnCrmContactFound += OnCrmContactFound;
            // Also subscribes to phone-system updates, so billing changes made later are picked up
            // without a restart.
            InitVarsFromOM();
        }

        /// <summary>
        /// Caches a CRM contact under its call history id and caller number. Only the first contact
        /// for a pair is kept, and duplicates are ignored. The entries stay until ProcessData
        /// finishes the batch that contains that call.
        /// </summary>
        private void OnCrmContactFound(object sender, CrmContactForCall.CallCrmContact e)
        {
            lock (_crmInfoList)
            {
                // Creates the inner dictionary for a call the first time one of its callers is
                // reported.
                if (!_crmInfoList.TryGetValue(e.CallHistId, out Dictionary<string, CRMInfo> callersDict))
                {
                    _crmInfoList.Add(e.CallHistId, callersDict = new Dictionary<string, CRMInfo>());
                }

                if (!callersDict.ContainsKey(e.CallerNumber))
                {
                    callersDict.Add(e.CallerNumber, new CRMInfo(e.CallHistId, e.CallerNumber, e.CrmContact));
                }
            }
        }

        /// <summary>
        /// Returns the cached contact for this call and caller, or null when either the call or the
        /// number has no entry; callers apply ?. to the result.
        /// </summary>
        private CRMInfo GetCrmInfo(string callHistId, string callerNumber)
        {
            lock (_crmInfoList)
            {
                if (_crmInfoList.TryGetValue(callHistId, out var callersDict))
                {
                    return callersDict.TryGetValue(callerNumber, out var crmInfo) ? crmInfo : null;
                }
            }

            return null;
        }

        // retrieve needed variables from Om
        public void InitVarsFromOM()
        {
            // Everything below runs inside the disposable scope returned by InitializeStatistics
            // for S_RECORDINGDATA, the same statistics name that CreateRecordingDataStatistic
            // writes to later.
            using (_PhSys.InitializeStatistics("S_RECORDINGDATA").GetDisposer())
            {
                for (var i = 0; i < _DialCodes.Length; i++)
                {
                    // A parameter that is missing returns null and leaves the prefix as it was; an
                    // empty prefix is later skipped by the dial-code matching in ProcessCall.
                    var v = _PhSys.GetParameterValue(_DialCodes[i].PrmName);

                    if (v != null)
                        _DialCodes[i].Prefix = v;
                }

                LoadBilling();

                // A billing code that is not set leaves _BillingCode null, and AdjustParticipant
                // then skips billing-code extraction.
                var bC = _PhSys.GetParameterValue("BILLINGCODE");

                if (bC != null)
                    _BillingCode = bC;

                // Subscribed after the first load, so the handler only deals with parameter
                // changes made afterwards.
                _PhSys.Updated += _PhSys_Updated;
            }
        }

        public BillingInfo? _Billing_default { get; set; }

        public string _BillingCode { get; set; }

        /// <summary>
        /// Rebuilds the billing tables from every tenant property whose name contains BILL_. Each
        /// value is an XML element whose attributes n, p and r give the name, the prefix and the
        /// rate. The lists are cleared first, so a reload replaces the old entries rather than
        /// adding to them. A broken entry is logged and skipped, and the remaining entries still
        /// load.
        /// </summary>
        private void LoadBilling()
        {
            LoggerNet.Log.Info("Loading billing info");

            _Billing.Clear();

            _Billing_default = null;
            using (var tenant = _PhSys.GetTenant())
            using (var props = tenant.GetProperties().GetDisposer())
            {
                foreach (var prop in props)
                {
                    try
                    {
                        if (!prop.Name.Contains("BILL_")) continue;

                        // The two replacements normalise ampersands: an already escaped &amp; is
                        // first turned back into a plain ampersand, and then every ampersand is
                        // escaped. For example, both A&B and A&amp;B become A&amp;B, so the XML
                        // parses either way.
                        var xml = SafeXDocument.Parse(prop.Value.Replace("&amp;", "&").Replace("&", "&amp;")).Root;
                        var name = xml.Attribute("n").Value;
                        var prefix = xml.Attribute("p").Value;
                        // The rate is parsed with the invariant culture, so 0.05 reads as five
                        // hundredths whatever the server locale is.
                        var rate = Convert.ToDouble(xml.Attribute("r").Value, CultureInfo.InvariantCulture);

                        // A prefix of default in any letter case becomes the fallback used when no
                        // real prefix matches; if there are several, the last one read wins.
                        if (prefix.Equals("default", StringComparison.OrdinalIgnoreCase))
                            _Billing_default = new BillingInfo(prefix, name, rate);
                        else
                            _Billing.Add(new BillingInfo(prefix, name, rate));
                    }
                    catch (Exception ex)
                    {
                        LoggerNet.Log.Info("error in billing entry : {0}", prop.Value);
                        LoggerNet.Log.Exception(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reacts only to parameter changes. A change to BILLINGNOTIFIER triggers a full reload of
        /// billing from the tenant properties, a change to BILLINGCODE is copied straight in, and
        /// every other parameter is ignored.
        /// </summary>
        private void _PhSys_Updated(object sender, NotificationEventArgs e)
        {
            if (e.EntityName == "PARAMETER")
            {
                if (e.ConfObject is Parameter p)
                {
                    if (p.Name == "BILLINGNOTIFIER")
                    {
                        LoadBilling();
                    }
                    else if (p.Name == "BILLINGCODE")
                    {
                        _BillingCode = p.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the length of the common leading part of the two strings. For example, 0044123
        /// and 0044 give 4, and 0039 and 0044 give 2. It stops at the shorter string, so it never
        /// reads past either string.
        /// </summary>
        private static int MatchStrings(string s1, string s2)
        {
            var sl = (s1.Length < s2.Length) ? s1.Length : s2.Length;

            for (var i = 0; i < sl; i++)
                if (s1[i] != s2[i])
                    return i;

            return sl;
        }

        /// <summary>
        /// Finds the longest prefix that is fully contained at the start of the dialed number. With
        /// the prefixes 00 and 0044, the number 004412 first matches 00 with a score of 2 and then
        /// 0044 with a score of 4, so 0044 wins. The number 0039 matches only 00, because the two
        /// matching characters of 0044 are fewer than its length. When nothing matches, the default
        /// entry is returned, which may be null. On a tie, the earlier entry is kept because the
        /// comparison is strict.
        /// </summary>
        public BillingInfo? FindBilling(string dialed)
        {
            var maxmatch = 0;
            var retval = _Billing_default;

            foreach (var b in _Billing)
            {
                var matched = MatchStrings(dialed, b.Prefix);

                if (matched >= b.Prefix.Length && maxmatch < matched)
                {
                    maxmatch  = matched;
                    retval = b;
                }
            }

            return retval;
        }

        public void AddEvents(IList<ICHEvent> ev_list)
        {
            JoinedCall jc = null;
            // Consumes the list it is given, so the caller's list is empty when the method
            // returns.
            while (ev_list.Count > 0)
            {
                var evt = ev_list[0];
                ev_list.RemoveAt(0);

                // The last group is reused while the following events belong to it, which avoids a
                // linear search for every event; GetJoinedCall creates a new group when none
                // contains the id.
                if (jc == null || !jc.IsJoinedToMe(evt.CallHistId))
                    jc = GetJoinedCall(evt.CallHistId);

                jc.AddEvent(evt);
            }
        }

        // call this periodically to use time accuracy in calculations
        public async Task ProcessFlows(bool savetoDb)
        {
            // One recordings instance is created per pass and shared by every group saved in that
            // pass.
            var recordings = _recordingsFactory.CreateRecordings();
            // Iterates over a snapshot, because processing or saving can change _joined, for
            // example through MergeCalls; the Contains check skips groups removed earlier in the
            // same pass.
            foreach (var jc in _joined.ToArray())
            {
                if (!jc.IsCompleted())
                    jc.Process(this);

                // When savetoDb is false, completed groups stay in _joined without being processed
                // again, and they are saved on the next pass that has saving enabled.
                if (jc.IsCompleted() && _joined.Contains(jc))
                {
                    // finally complete
                    if (savetoDb)
                    {
                        await jc.SaveToDB(this, recordings);
                        _joined.Remove(jc);
                    }
                }
            }
        }

        /// <summary>
        /// Builds participant details from a resolved DN. The display name depends on the endpoint
        /// type, and a DN of an unexpected class leaves the defaults in place. An Unknown endpoint
        /// that turns out to be an extension is promoted to User through the ref argument, so the
        /// caller's type variable changes too. The call class is computed last, from the type after
        /// that change. dn may be null, in which case only the caller number and the class are
        /// filled.
        /// </summary>
        private ParticipantInfo GetDnInfo(DN dn, string callerNumber, ref EndpointType dnType)
        {
            var _info = new ParticipantInfo();
            // Disposed when the method returns; it is used only for the call-class lookup at the
            // end.
            using var callClassInfo = new CallClassesInfo(_PhSys);
            switch (dnType)
            {
                case EndpointType.User:
                    var extension1 = dn as Extension;
                    if (extension1 != null)
                    {
                        _info.DisplayName = _info.FirstLastName = extension1.GetName();
                    }

                    break;
                case EndpointType.ParkedCall:
                    var ringGroup = (dn as RingGroup);
                    if (ringGroup != null)
                    {
                        _info.DisplayName = ringGroup.Name;
                    }

                    break;
                case EndpointType.Conference:
                    var ringGroup2 = (dn as RingGroup);
                    if (ringGroup2 != null)
                    {
                        _info.DisplayName = ringGroup2.Name;
                    }

                    break;
                case EndpointType.Queue:
                    var queue = (dn as Queue);
                    if (queue != null)
                    {
                        _info.DisplayName = queue.Name;
                    }

                    break;
                case EndpointType.Other:
                    switch (dn)
                    {
                        // Route points show their number, because the code reads no name for them.
                        case RoutePoint routePoint:
                        {
                            if (routePoint != null)
                            {
                                _info.DisplayName = dn.Number;
                            }
                        }
                            break;
                        case IVR ivr:
                        {
                            if (ivr != null)
                            {
                                _info.DisplayName = ivr.Name;
                            }

                            break;
                        }
                    }

                    break;
                case EndpointType.RingGroup:
                    var ringGroup1 = (dn as RingGroup);
                    if (ringGroup1 != null)
                    {
                        _info.DisplayName = ringGroup1.Name;
                    }

                    break;
                case EndpointType.Unknown:
                    var extension2 = (dn as Extension);
                    if (extension2 != null)
                    {
                        _info.DisplayName = _info.FirstLastName = extension2.GetName();
                        dnType = EndpointType.User;
                    }

                    break;
                case EndpointType.Group:
                    var group = (dn as Group);
                    if (group != null)
                    {
                        _info.DisplayName = group.GetDisplayName();
                    }

                    break;
            }

            _info.Dn = dn?.Number;
            _info.CallerNumber = callerNumber;
            _info.DnClass = GetCallClassForDb(_info.CallerNumber, dnType, callClassInfo);
            _info.DnType = (int)dnType;
            return _info;
        }


        /// <summary>
        /// Only external lines and trunks with a caller number get a class; everything else stores
        /// 0. The looked-up class is shifted by one, so the first enum value is stored as 1 and 0
        /// stays free to mean unknown.
        /// </summary>
        private static int GetCallClassForDb(string callerNumber, EndpointType dnType, CallClassesInfo callClassInfo)
        {
            if (!String.IsNullOrEmpty(callerNumber))
            {
                if (dnType is EndpointType.ExternalLine or EndpointType.Trunk)
                {
                    var callClass = callClassInfo.GetCallClass(callerNumber);
                    var realCallClass = (int)callClass + 1;

                    return realCallClass;
                }
            }

            return 0; //Unknown
        }


        /// <summary>
        /// Returns the list of unbound recordings to hand back to the caller for the next batch.
        /// This list may be a different instance from the one passed in, because Build replaces it
        /// for every call. An empty batch returns the input list unchanged.
        /// </summary>
        public async Task<List<Recording>> ProcessData(List<Call> callListFinished, List<CDR> cdrListFinished,
            List<Recording> recListFinished, List<PartyChanged> partyChangedListFinished,
            List<AttendedTransfer> attendedTransferListFinished, List<Recording> unboundRecListFinished, List<Pickup> pickupListFinished)
        {
            Log.Info("[CallFlowParser] Call processing started...");

            if (callListFinished.Count == 0)
            {
                Log.Info("[CallFlowParser] Call processing finished");
                return unboundRecListFinished;
            }
            
            // Replaced by each Build call, so it always holds the missed CDRs of the call
            // currently being saved.
            List<CDR> missedCDRs = new List<CDR>();
            
            try
            {
                await using var _dbSaver = dbSaverFactory();
                    // The segment sequence continues across all calls in a batch, because each
                    // ProcessCall returns the next number; it restarts at 1 with each ProcessData.
                    var seqOrder = 1;
                    // Only calls whose Call row was saved are added, and the quality-report
                    // pairing and the recording statistics use this list.
                    var calls = new List<(int CallId, string CallHistoryId)>();
                    var recsToTranscribe = new Dictionary<string, RecInfo>();

                    // Earliest Cdr of a call (connected/disconnected parties might have different CallerIDs)
                    foreach (var call in callListFinished
                                 .GroupBy(c => c.RootCallHistoryId).Select(g => new Call()
                                 {
                                     RootCallHistoryId = g.Min(c => c.RootCallHistoryId),
                                     CallHistoryId = g.Min(c => c.RootCallHistoryId),
                                     IsFinished = g.Min(c => c.IsFinished),
                                     StartedDateTime = g.Min(c => c.StartedDateTime),
                                     EndedDateTime = g.Max(c => c.EndedDateTime),
                                     IsAnswered = g.Min(c => c.IsAnswered),
                                     RingDuration = g.Min(c => c.RingDuration),
                                     QueueWaitDuration = g.Min(c => c.QueueWaitDuration),
                                     TalkDuration = g.Min(c => c.TalkDuration),
                                 })
                                 .OrderBy(call => call.StartedDateTime))
                    {
                        (Call _call, List<CDR> cdrItemsAll, missedCDRs, recListFinished, unboundRecListFinished) =
                            cdrCallFlowBuilder.Build(call, cdrListFinished,
                                recListFinished, unboundRecListFinished,
                                partyChangedListFinished, attendedTransferListFinished,
                                pickupListFinished,
                                _BillingCode, _Billing_default, _Billing);

                        try
                        {
                            // Each call gets its own transaction. A failure is logged and the loop
                            // goes on with the next call, and seqOrder keeps its value from before
                            // the failed call.
                            await _dbSaver.BeginTransaction();
                            seqOrder = await ProcessCall(call, _dbSaver, missedCDRs, 
                                cdrItemsAll, recListFinished, unboundRecListFinished, recsToTranscribe, calls, seqOrder);
                            await _dbSaver.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            Log.Error("[CallFlowParser] Failed to process Call: {0}", call.CallHistoryId);
                        }
                    }

                    // Reporting call quality data
                    foreach (var (callId, callHistoryId) in calls)
                    {
                        // If TryAdd succeeds, no quality message has arrived yet, and the call id
                        // waits for UpdateQualityRecord or DiscardQualityRecord. Otherwise a
                        // sentinel is already there, and it decides here whether the report is
                        // linked or dropped.
                        if (_history2call.TryAdd(callHistoryId, callId))
                        {
                            // New call report --> save call id in the cache and waiting for the quality report message
                            Log.Trace($"[QM] Awaiting report for: {callHistoryId} ({_history2call.Count})");
                        }
                        else
                        {
                            _history2call.TryRemove(callHistoryId, out var advice);
                            if (advice == CALL_QUALITY_SAVE)
                            {
                                // Link quality report to the call
                                _ = Task.Run(() => LinkQualityReport(callId, callHistoryId));
                            }
                            else
                            {
                                // Avoid db flooding with abandoned reports
                                Log.Trace("[QM] Discarded: " + callHistoryId);
                            }
                        }
                    }

                    // Runs after all calls in the batch have been saved, so the recordings and the
                    // ids of saved calls from the whole batch are known.
                    CreateRecordingDataStatistic(recsToTranscribe, calls);
            }
            catch (Exception ex)
            {
                Log.Error("[CallFlowParser] Exception caught in ProcessData: {0}", ex.Message);
                Log.Info("[CallFlowParser] Call processing aborted");
            }
            finally
            {
                // The CRM entries for every call in the batch are removed even when processing
                // failed, so the cache does not keep data for calls that are already finished.
                lock (_crmInfoList)
                {
                    foreach (var rootCallHistoryId in callListFinished.Select(c => c.RootCallHistoryId))
                    {
                        _crmInfoList.Remove(rootCallHistoryId);
                    }
                }
            }
            
            Log.Info("[CallFlowParser] Call processing finished");
            return unboundRecListFinished;
        }

        /// <summary>
        /// Writes one S_RECORDINGDATA record for each new recording, keyed by its URL and marked
        /// created, and one for each saved call with no recording, keyed by its call history id and
        /// marked empty. A record that already exists, shown by a non-zero ID, is left untouched.
        /// The timestamp is a 14-digit UTC value.
        /// </summary>
        private void CreateRecordingDataStatistic(IDictionary<string, RecInfo> recs,
            List<(int CallId, string CallHistoryId)> calls)
        {
            var emptyRecs = calls.Select(x => x.CallHistoryId).ToHashSet();

            foreach (var (key, v) in recs)
            {
                // A call loses its empty marker as soon as one of its recordings appears,
                // whichever recording that is.
                emptyRecs.Remove(v.callHistoryId);

                using var s = _PhSys.CreateStatistics("S_RECORDINGDATA", key);
                if (s.ID != 0) continue;

                s["recording_id"] = $"{v.Id}";
                s["CallHistoryId"] = v.callHistoryId;
                s["CallerDn"] = v.CallerDn;
                s["CallerNumber"] = v.CallerNumber;
                s["CallerName"] = v.CallerName;
                s["OriginDn"] = v.OriginDn;
                s["CalleeDn"] = v.CalleeDn;
                s["CalleeNumber"] = v.CalleeNumber;
                s["CalleeName"] = v.CalleeName;
                s["state"] = "created";
                s["created_at"] = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");

                s.update();
            }

            foreach (var callHistoryId in emptyRecs)
            {
                using var s = _PhSys.CreateStatistics("S_RECORDINGDATA", callHistoryId);
                if (s.ID != 0) continue;

                s["CallHistoryId"] = callHistoryId;
                s["state"] = "empty";
                s["created_at"] = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");

                s.update();
            }
        }

        /// <summary>
        /// Saves one call in a fixed order: the Call row, then the participants, segments,
        /// recordings and history rows for each reported CDR, then history rows for missed CDRs,
        /// then the CDR export, and finally recordings left unbound by earlier calls. Any save that
        /// returns a negative id throws, which ends the call's transaction in ProcessData. It
        /// returns the next segment sequence number.
        /// </summary>
        private async Task<int> ProcessCall(Call call, IDBSaver _dbSaver, List<CDR> missedCDRs, 
            List<CDR> cdrItemsAll, List<Recording> recListFinished, List<Recording> unboundRecListFinished, 
            Dictionary<string, RecInfo> recsToTranscribe, List<(int CallId, string CallHistoryId)> calls, int seqOrder)
        {
            Log.Trace("[CallFlowParser] Processing Call: {0}", call);

            var newCallDBId = await _dbSaver.SaveCall(call);
            if (newCallDBId < 0)
            {
                throw new Exception(String.Format("Failed to save Call to DB : {0}", call));
            }

            // The id is recorded right after the Call row is saved, so even a call that fails
            // later still takes part in quality pairing and statistics.
            calls.Add((newCallDBId, call.CallHistoryId));

            // Keeps CDRs whose reported reason id is in the listed set. For an answered call it
            // also keeps every answered CDR, and for an unanswered call it keeps every CDR.
            // Sorting by segment and then by event time makes the sequence numbers follow the
            // order of the call flow.
            var cdrsToReport = cdrItemsAll
                .Where(l =>
                    l.ReportedTerminatedReasonId == 14 || l.ReportedTerminatedReasonId == 18 ||
                    l.ReportedTerminatedReasonId == 10 || l.ReportedTerminatedReasonId == 9 ||
                    l.ReportedTerminatedReasonId == 2 || l.ReportedTerminatedReasonId == 419 ||
                    l.ReportedTerminatedReasonId == 24 || l.ReportedTerminatedReasonId == 424 ||
                    l.ReportedTerminatedReasonId == 12 || l.ReportedTerminatedReasonId == 412 ||
                    l.ReportedTerminatedReasonId == 21 || l.ReportedTerminatedReasonId == 421 ||
                    l.ReportedTerminatedReasonId == 7 || l.ReportedTerminatedReasonId == 8 ||
                    l.ReportedTerminatedReasonId == 11 || l.ReportedTerminatedReasonId == 12 ||
                    l.ReportedTerminatedReasonId == 100 || l.ReportedTerminatedReasonId == 101 ||
                    l.ReportedTerminatedReasonId == 102 || l.ReportedTerminatedReasonId == 103 ||
                    l.ReportedTerminatedReasonId == 104 || l.ReportedTerminatedReasonId == 105 ||
                    l.ReportedTerminatedReasonId == 106 || l.ReportedTerminatedReasonId == 107 ||
                    l.ReportedTerminatedReasonId == 108 || l.ReportedTerminatedReasonId == 109 ||
                    l.ReportedTerminatedReasonId == 110 || l.ReportedTerminatedReasonId == 111 ||
                    l.ReportedTerminatedReasonId == 112 || l.ReportedTerminatedReasonId == 113 ||
                    l.ReportedTerminatedReasonId == 400 || l.ReportedTerminatedReasonId == 409 ||
                    l.ReportedTerminatedReasonId == 413 ||
                    (call.IsAnswered == true && l.IsAnswered == true) ||
                    !(call.IsAnswered == true))
                .OrderBy(l => l.SegmentId)
                .ThenBy(l => l.EventDateTime)
                .ToList();

            foreach (var cdrItem in cdrsToReport)
            {
                if (_debug.Enabled)
                {
                    Log.Trace("CDR {0}", JsonSerializer.Serialize(cdrItem));
                }
                // A user destination with no caller number shows its extension instead; for
                // example, DN 101 becomes Ext.101.
                if ((cdrItem.DestCallerNumber ?? "") == "" && cdrItem.DestDNType == EndpointType.User && cdrItem.DestDN != null)
                {
                    cdrItem.DestCallerNumber = "Ext." + cdrItem.DestDN;
                }

                // Reason 14 with a known terminating party becomes 5 (TerminatedBySrc) when the
                // source party ended the call, and 6 (TerminatedByDst) otherwise.
                if (cdrItem.ReportedTerminatedReasonId == 14 && cdrItem.TerminatedPartyId != null) //QM Termination
                {
                    cdrItem.ReportedTerminatedReasonId = cdrItem.TerminatedPartyId == cdrItem.SourcePartyId ? 5UL : 6UL;
                    cdrItem.ReportedTerminatedReason = cdrItem.TerminatedPartyId == cdrItem.SourcePartyId ? CallSegment.Action.TerminatedBySrc.ToString() : CallSegment.Action.TerminatedByDst.ToString();
                }
                else if (cdrItem.ReportedTerminatedReasonId == 0 &&
                    (cdrItem.TerminatedPartyId != null && cdrItem.AnsweredDateTime != null &&
                    !(cdrItem.DestDNType == EndpointType.ParkedCall || cdrItem.DestDNType == EndpointType.Conference || cdrItem.DestDNType == EndpointType.RingGroup) ||
                    cdrItem.ReplacedBySegmentId != null))
                {
                    cdrItem.ReportedTerminatedReasonId = 12;
                    cdrItem.ReportedTerminatedReason = CallSegment.Action.TransferDst.ToString();
                    cdrItem.SetActParty(cdrItem, false, cdrItemsAll);
                }
                else if (cdrItem.ReportedTerminatedReasonId != 400 && cdrItem.ReportedTerminatedReasonId != 2 &&
                         cdrItem.ReportedTerminatedReasonId != 7 && cdrItem.ReportedTerminatedReasonId != 8 &&
                         cdrItem.ReportedTerminatedReasonId < 100 &&
                         cdrItem.TerminatedReasonId > 0 && cdrItem.ActDN == null)
                {
                    cdrItem.ReportedTerminatedReasonId = 400 + cdrItem.TerminatedReasonId;
                    cdrItem.ReportedTerminatedReason = ((CallSegment.Action)cdrItem.ReportedTerminatedReasonId).ToString();
                }

                // A forward reason overrides what came before with 100 plus the forward reason id,
                // unless the reported id is already one of the listed 4xx values; for example, a
                // forward reason of 3 gives 103.
                if (cdrItem.FwdReasonId != null &&
                    cdrItem.ReportedTerminatedReasonId != 409 && cdrItem.ReportedTerminatedReasonId != 413 &&
                    cdrItem.ReportedTerminatedReasonId != 412 && cdrItem.ReportedTerminatedReasonId != 421 &&
                    cdrItem.ReportedTerminatedReasonId != 415 && cdrItem.ReportedTerminatedReasonId != 416 && cdrItem.ReportedTerminatedReasonId != 404)
                {
                    cdrItem.ReportedTerminatedReasonId = 100 + cdrItem.FwdReasonId;
                    cdrItem.ReportedTerminatedReason = ((CallSegment.Action)cdrItem.ReportedTerminatedReasonId).ToString();
                }

                // A missing source type defaults to User, while a missing destination type becomes
                // Unknown, which later makes GetDnInfo try to promote it and gives Unknown
                // destinations the EndCall DN.
                var sourceDnType = EndpointType.User;

                if (cdrItem.SourceDNType != null)
                {
                    sourceDnType = (EndpointType)cdrItem.SourceDNType;
                }

                var destDnType = EndpointType.User;

                if (cdrItem.DestDNType != null)
                {
                    destDnType = (EndpointType)cdrItem.DestDNType;
                }
                else if (cdrItem.DestDNType == null)
                {
                    destDnType = EndpointType.Unknown;
                }

                // Both lookups are disposed at the end of each loop iteration. The destination
                // falls back to the dialed digits when DestDN is null.
                using var sourceDn = _PhSys.GetDNByNumber(cdrItem.SourceDN);
                using var destDn = _PhSys.GetDNByNumber(cdrItem.DestDN ?? cdrItem.DestDialing);
                {
                    var sourcePartInfo = new ParticipantInfo();
                    var destPartInfo = new ParticipantInfo();
                    var actPartInfo = new ParticipantInfo();

                    var sourcePart = new Metadata.Participant();
                    var destPart = new Metadata.Participant();
                    var actPart = new Metadata.Participant();

                    // A source whose DN does not resolve gets no saved participant. Its default
                    // Participant then decides, through the DBId check further down, whether
                    // segments and recordings are written.
                    if (sourceDn != null)
                    {
                        sourcePartInfo = GetDnInfo(sourceDn, cdrItem.SourceCallerNumber, ref sourceDnType);
                        if (sourcePartInfo.DisplayName != "")
                        {
                            cdrItem.SourcePhoneSystemDisplayName = sourcePartInfo.DisplayName;
                        }
                        // For external lines the CDR's own display name replaces the phone-system
                        // name, and when that name is empty the external number is used instead;
                        // the caller number always comes from SourceNumber.
                        if (sourceDnType == EndpointType.ExternalLine && cdrItem.SourceDisplayName != null)
                        {
                            sourcePartInfo.DisplayName = cdrItem.SourceDisplayName != "" ? cdrItem.SourceDisplayName : cdrItem.GetExternalSourceNumber();
                            sourcePartInfo.CallerNumber = cdrItem.SourceNumber;
                        }
                        else if(sourceDnType == EndpointType.Group)
                        {
                            if ((sourcePartInfo.DisplayName ?? "") == "")
                            {
                                if ((cdrItem.SourceDN ?? "") != "")
                                {
                                    sourcePartInfo.DisplayName = cdrItem.SourceDN;
                                }
                            }
                        }
                        sourcePartInfo.DIDNumber = cdrItem.SourceDIDNumber ?? "";

                        // CDRs whose source is a ring group save no participants at all, not the
                        // source, the destination or the act party, so the participant ids on the
                        // CDR stay unset.
                        if (cdrItem.SourceDNType != EndpointType.RingGroup)
                        {
                            sourcePartInfo.CRMContact = GetCrmInfo(call.CallHistoryId, sourcePartInfo.CallerNumber)?.CRMContact;
                            Log.Trace("[CallFlowParser] Processing Source ParticipantInfo: {0}", sourcePartInfo);
                            // The id is assigned and checked in one expression; the id of the
                            // ParticipantInfo row becomes the link stored in the Participant row.
                            if ((sourcePartInfo.DBId = await _dbSaver.SaveParticipantInfo(sourcePartInfo)) < 0)
                            {
                                throw new Exception(String.Format("Failed to save Source ParticipantInfo to DB : {0}", sourcePartInfo));
                            }

                            sourcePart = new Metadata.Participant(newCallDBId, sourcePartInfo.DBId, false, 0, 0, 0, cdrItem);

                            Log.Trace("[CallFlowParser] Processing Source Participant: {0}", sourcePart);
                            if ((sourcePart.DBId = await _dbSaver.SaveParticipant(sourcePart)) < 0)
                            {
                                throw new Exception(String.Format("Failed to save Source Participant to DB : {0}", sourcePart));
                            }

                            cdrItem.SourceParticipantDBId = sourcePart.DBId;
                        }
                    }

                    // The number to show is chosen in order: DestNumber, then TargetDialing, then
                    // DestDN. For example, an empty DestNumber and a TargetDialing of 5551234 give
                    // 5551234. A TargetDialing that is empty rather than null also falls through
                    // to DestDN.
                    string cd = ((cdrItem.DestNumber ?? "") != "" ? cdrItem.DestNumber : cdrItem.TargetDialing ?? "") ;
                    cd = cd != "" ? cd : cdrItem.DestDN;
                    // destDn may be null here, unlike the source, so GetDnInfo is always called
                    // and fills at least the caller number and the class.
                    destPartInfo = GetDnInfo(destDn, cd == "" ? cdrItem.DestCallerNumber : cd, ref destDnType);
                    if (destPartInfo.DisplayName != "")
                    {
                        cdrItem.DestPhoneSystemDisplayName = destPartInfo.DisplayName;
                    }

                    // A user destination without a caller number gets the Ext. form, built from cd
                    // when cd is present and from the resolved DN otherwise.
                    if (destPartInfo.CallerNumber == null && destDnType == EndpointType.User && cd != "")
                    {
                        destPartInfo.CallerNumber = "Ext." + cd;
                    }
                    else if (destPartInfo.CallerNumber == null && destDnType == EndpointType.User && cd == "")
                    {
                        destPartInfo.CallerNumber = "Ext." + destPartInfo.Dn;
                    }
                    else if (destDnType == EndpointType.ExternalLine || destDnType == EndpointType.Trunk || destDnType == EndpointType.Unknown)
                    {
                        // On FXO, FXS and Web gateways with dialed digits, those digits become the
                        // display name, the DN and the caller number of the destination.
                        if ((destDn as ExternalLine)?.Gateway.Type is GatewayType.FXO or GatewayType.FXS or GatewayType.Web
                            && cdrItem.TargetDialing != null)
                        {
                            destPartInfo.DisplayName = cdrItem.TargetDialing;
                            destPartInfo.Dn = cdrItem.TargetDialing;
                            destPartInfo.CallerNumber = cdrItem.TargetDialing;
                        }
                        else
                        {
                            if (destDnType == EndpointType.Unknown)
                            {
                                if ((cdrItem.TargetDialing ?? "") != "")
                                {
                                    // For an Unknown destination that was answered and has a
                                    // reported reason above 400, the name comes from the dialed
                                    // digits instead of cd.
                                    if (cdrItem.AnsweredDateTime != null && cdrItem.ReportedTerminatedReasonId > 400)
                                    {
                                        destPartInfo.DisplayName = cdrItem.TargetDialing;
                                    }
                                    else
                                    {
                                        destPartInfo.DisplayName = cd;
                                    }
                                }
                                else
                                {
                                    destPartInfo.DisplayName = cd;
                                }
                            }
                            else
                            {
                                destPartInfo.DisplayName = cd;
                            }
                            // Unknown destinations are stored with the DN EndCall, while external
                            // lines and trunks keep their resolved DN.
                            destPartInfo.Dn = destDnType == EndpointType.Unknown ? "EndCall" : destPartInfo.Dn;
                        }
                    }
                    else if (destDnType == EndpointType.Group)
                    {
                        if ((destPartInfo.DisplayName ?? "") == "")
                        {
                            if ((cdrItem.DestDN ?? "") != "")
                            {
                                destPartInfo.DisplayName = cdrItem.DestDN;
                            }
                        }
                    }

                    destPartInfo.DIDNumber = cdrItem.DestDIDNumber ?? "";
                    
                    // The first dial code whose prefix starts the dialed digits turns the
                    // destination into a service code with the DN SPEC. HoursOverride shows the
                    // full dialed digits and the other codes show only the prefix. A raw reason of
                    // 1 is reported as TerminatedByDst. This runs after participant resolution, so
                    // it overrides the values set above.
                    if (!string.IsNullOrEmpty(cdrItem.TargetDialing))
                    {
                        foreach (var dialCode in _DialCodes)
                        {
                            if (!string.IsNullOrEmpty(dialCode.Prefix) &&
                                cdrItem.TargetDialing.StartsWith(dialCode.Prefix, StringComparison.Ordinal))
                            {
                                destPartInfo.Dn = "SPEC";
                                destPartInfo.DisplayName = dialCode.DNName == "HoursOverride" && (cdrItem.TargetDialing ?? "") != "" ? cdrItem.TargetDialing : dialCode.Prefix;
                                destPartInfo.CallerNumber = dialCode.DNName;
                                cdrItem.DestServiceCodeDnName = dialCode.DNName + ";EndCall";
                                destPartInfo.DnType = (int)EndpointType.ServiceCode;
                                if (cdrItem.TerminatedReasonId == 1)
                                {
                                    cdrItem.ReportedTerminatedReasonId = 6;
                                    cdrItem.ReportedTerminatedReason = CallSegment.Action.TerminatedByDst.ToString();
                                }
                                break;
                            }
                        }
                    }

                    if (cdrItem.SourceDNType != EndpointType.RingGroup)
                    {
                        // The CRM lookup uses the caller number that was just resolved, so a
                        // number rewritten above, such as the dial-code name, finds no contact
                        // unless one was cached under that exact value.
                        destPartInfo.CRMContact = GetCrmInfo(call.CallHistoryId, destPartInfo.CallerNumber)?.CRMContact;
                        Log.Trace("[CallFlowParser] Processing Destination ParticipantInfo: {0}", destPartInfo);
                        if ((destPartInfo.DBId = await _dbSaver.SaveParticipantInfo(destPartInfo)) < 0)
                        {
                            throw new Exception(String.Format("Failed to save Destination ParticipantInfo to DB : {0}", destPartInfo));
                        }

                        destPart = new Metadata.Participant(newCallDBId, destPartInfo.DBId, true,
                            0, 0, 0, cdrItem);

                        Log.Trace("[CallFlowParser] Processing Destination Participant: {0}", destPart);
                        if ((destPart.DBId = await _dbSaver.SaveParticipant(destPart)) < 0)
                        {
                            throw new Exception(String.Format("Failed to save Destination Participant to DB : {0}", destPart));
                        }

                        cdrItem.DestParticipantDBId = destPart.DBId;
                    }

                    // An act party is saved only when its DN resolves or when it is an external
                    // line; in that second case actDn may be null, and GetDnInfo still fills the
                    // number and class.
                    if (cdrItem.ActDN != null)
                    {
                        using (var actDn = _PhSys.GetDNByNumber(cdrItem.ActDN))
                        {
                            if ((actDn != null) || (cdrItem.ActDNType == EndpointType.ExternalLine))
                            {
                                var actDnType = EndpointType.User;

                                if (cdrItem.ActDNType != null)
                                {
                                    actDnType = (EndpointType)cdrItem.ActDNType;
                                }
                                actPartInfo = GetDnInfo(actDn, cdrItem.ActCallerNumber, ref actDnType);
                                // External act parties show the CDR's act display name and fall
                                // back to the act caller number when that name is empty.
                                if (actDnType == EndpointType.ExternalLine || actDnType == EndpointType.Trunk)
                                {
                                    actPartInfo.DisplayName = (cdrItem.ActDisplayName ?? "")  != ""
                                        ? cdrItem.ActDisplayName
                                        : cdrItem.ActCallerNumber;
                                }

                                if (cdrItem.SourceDNType != EndpointType.RingGroup)
                                {
                                    Log.Trace("[CallFlowParser] Processing Action ParticipantInfo: {0}", actPartInfo);
                                    if ((actPartInfo.DBId = await _dbSaver.SaveParticipantInfo(actPartInfo)) < 0)
                                    {
                                        throw new Exception(String.Format("Failed to save Action ParticipantInfo to DB : {0}", actPartInfo));
                                    }

                                    actPart = new Metadata.Participant(newCallDBId, actPartInfo.DBId, false, 0, 0, 0, cdrItem);
                                    // The billing fields are cleared on the act participant, so
                                    // billing values appear only on the source and destination
                                    // rows.
                                    actPart.BillingCost = null;
                                    actPart.BillingDuration = null;
                                    actPart.BillingCode = null;
                                    actPart.BillingGroup = null;
                                    actPart.BillingRate = null;
                                    actPart.BillingRateName = null;

                                    Log.Trace("[CallFlowParser] Processing Action Participant: {0}", actPart);
                                    if ((actPart.DBId = await _dbSaver.SaveParticipant(actPart)) < 0)
                                    {
                                        throw new Exception(String.Format("Failed to save Action Participant to DB : {0}", actPart));
                                    }
                                }
                            }
                        }
                    }

                    int? actionPartyId = null;
                    var actionId = 0;

                    // Segments and recordings are written only when the source participant row was
                    // saved with a non-negative id.
                    if (sourcePart.DBId >= 0)
                    {
                        actionId = (int)cdrItem.ReportedTerminatedReasonId;
                        // For reasons 5 and 6, the action party is the participant who ended the
                        // call. A saved act participant takes precedence in every case.
                        if (cdrItem.ReportedTerminatedReasonId is 5 or 6)
                        {
                            actionPartyId = cdrItem.TerminatedPartyId == cdrItem.SourcePartyId
                                ? sourcePart.DBId
                                : destPart.DBId;
                        }

                        if (actPart.DBId >= 0)
                        {
                            actionPartyId = actPart.DBId;
                        }

                        // The ringing segment runs from the start until the answer, or until
                        // termination if the call was never answered. Its action is 1 when the
                        // call was answered, and the final reason otherwise, so the closing action
                        // sits on the last segment.
                        var ringSegment = new Segment(
                            newCallDBId,
                            seqOrder,
                            1,
                            sourcePart.DBId,
                            destPart.DBId,
                            cdrItem.StartedDateTime,
                            cdrItem.AnsweredDateTime ?? cdrItem.TerminatedDateTime,
                            1,
                            cdrItem.AnsweredDateTime != null ? 1 : actionId,
                            actionPartyId);

                        Log.Trace("[CallFlowParser] Processing Ringing Segment: {0}", ringSegment);
                        if ((ringSegment.DBId = await _dbSaver.SaveSegment(call, ringSegment)) < 0)
                        {
                            throw new Exception(String.Format("Failed to save Ringing Segment to DB : {0}", ringSegment));
                        }

                        seqOrder++;

                        // The talking segment is added only when the call was answered and the
                        // destination row exists. It runs from the answer until termination,
                        // passes 2 where the ringing segment passes 1, and each segment takes the
                        // next sequence number.
                        if (destPart.DBId >= 0 && cdrItem.AnsweredDateTime != null)
                        {
                            ringSegment = new Segment(
                                newCallDBId,
                                seqOrder,
                                1,
                                sourcePart.DBId,
                                destPart.DBId,
                                cdrItem.AnsweredDateTime,
                                cdrItem.TerminatedDateTime,
                                2,
                                actionId,
                                actionPartyId);

                            Log.Trace("[CallFlowParser] Processing Talking Segment: {0}", ringSegment);
                            if ((ringSegment.DBId = await _dbSaver.SaveSegment(call, ringSegment)) < 0)
                            {
                                throw new Exception(String.Format("Failed to save Talking Segment to DB : {0}", ringSegment));
                            }

                            seqOrder++;
                        }

                        // Because cdrItem is itself one of the reported CDRs of this root call,
                        // the test comes down to whether any finished recording carries this CDR's
                        // segment id.
                        if (recListFinished != null &&
                            recListFinished.Any(r => cdrsToReport
                                .Any(l => l.RootCallHistoryId == call.RootCallHistoryId &&
                                          l.SegmentId == cdrItem.SegmentId && r.SegmentId == cdrItem.SegmentId)))
                        {
                            var recSegmentIds = recListFinished
                                .Where(r => r.SegmentId == cdrItem.SegmentId)
                                .Select(r => r.SegmentId)
                                .Distinct()
                                .ToArray();

                            foreach (var recSegmentId in recSegmentIds)
                            {
                                // The recording spans from the earliest on event to the latest off
                                // event; the file name is the greatest one among the off events. A
                                // segment without both kinds of event makes .Value throw, and the
                                // call's transaction then fails.
                                var RecStarted = recListFinished
                                    .Where(r => r.SegmentId == recSegmentId && r.Ison == 1)
                                    .Min(r => r.EventDateTime);
                                var RecFinished = recListFinished
                                    .Where(r => r.SegmentId == recSegmentId && r.Ison == 0)
                                    .Max(r => r.EventDateTime);
                                var FileName = recListFinished
                                    .Where(r => r.SegmentId == recSegmentId && r.Ison == 0)
                                    .Max(r => r.FileName);

                                // The recording type is 1 when the source is an external line, 2
                                // when only the destination is, and 0 otherwise.
                                var recType = 0;
                                if (cdrItem.SourceDNType == EndpointType.ExternalLine)
                                {
                                    recType = 1;
                                }
                                else if (cdrItem.DestDNType == EndpointType.ExternalLine)
                                {
                                    recType = 2;
                                }

                                var rec = new Metadata.Recording(
                                    sourcePart.DBId,
                                    FileName,
                                    RecStarted.Value,
                                    RecFinished.Value,
                                    recType);
                                Log.Trace("[CallFlowParser] Processing Recording: {0}", rec);
                                if ((rec.DBId = await _dbSaver.SaveRecording(rec)) < 0)
                                {
                                    throw new Exception(String.Format("Failed to save Recording to DB : {0}", rec));
                                }

                                // Both sides are saved as recording participants, the source
                                // flagged true and the destination false, with their CRM contacts
                                // looked up again. The recording is then queued by URL for the
                                // statistics; TryAdd keeps the first entry for a URL.
                                if (sourcePartInfo != null && destPartInfo != null)
                                {
                                    sourcePartInfo.CRMContact = GetCrmInfo(call.CallHistoryId, sourcePartInfo.CallerNumber)?.CRMContact;
                                    var sourceRecPart = new RecordingParticipant(
                                        rec.DBId,
                                        sourcePartInfo.DnType,
                                        sourcePartInfo.Dn,
                                        sourcePartInfo.CallerNumber,
                                        sourcePartInfo.DisplayName,
                                        sourcePartInfo.DIDNumber,
                                        true,
                                        sourcePartInfo.CRMContact);
                                    Log.Trace("[CallFlowParser] Processing Recording Participant: {0}", sourceRecPart);
                                    if ((sourceRecPart.DBId = await _dbSaver.SaveRecordingParticipant(sourceRecPart)) <
                                        0)
                                    {
                                        throw new Exception(String.Format("Failed to save Recording Participant to DB : {0}", sourceRecPart));
                                    }

                                    destPartInfo.CRMContact = GetCrmInfo(call.CallHistoryId, destPartInfo.CallerNumber)?.CRMContact;
                                    var destRecPart = new RecordingParticipant(
                                        rec.DBId,
                                        destPartInfo.DnType,
                                        destPartInfo.Dn,
                                        destPartInfo.CallerNumber,
                                        destPartInfo.DisplayName,
                                        destPartInfo.DIDNumber,
                                        false,
                                        destPartInfo.CRMContact);
                                    Log.Trace("[CallFlowParser] Processing Recording Participant: {0}", destRecPart);
                                    if ((destRecPart.DBId = await _dbSaver.SaveRecordingParticipant(destRecPart)) < 0)
                                    {
                                        throw new Exception(String.Format("Failed to save Recording Participant to DB : {0}", destRecPart));
                                    }

                                    recsToTranscribe.TryAdd(rec.Url, CreateRecInfo(rec.DBId, call, sourcePartInfo, destPartInfo, cdrItem));
                                }
                            }
                        }
                    }

                    // CDRs with reported reason 2 produce no history rows at all, neither this
                    // source row nor the destination row below.
                    if (cdrItem.ReportedTerminatedReasonId != 2)
                    {
                        // A source-side history row of type 3 is written only when the CDR started
                        // at its own source: no origin, MakeCall, the same DN, or a Transfer whose
                        // origin is 999. Unanswered rows pass 5 and 3 in the two status arguments,
                        // and answered rows pass 0 and 0.
                        if (cdrItem.CreatedOriginDN == null || cdrItem.CreatedOriginDN == "MakeCall" ||
                            cdrItem.CreatedOriginDN == cdrItem.SourceDN ||
                            (cdrItem.CreatedOriginDN == "999" && (cdrItem.CreatedReason ?? "") == "Transfer"))
                        {
                            MyPhoneCallHistoryRecord sourceMyPhoneCallHistoryRecord;
                            sourceMyPhoneCallHistoryRecord = new MyPhoneCallHistoryRecord(
                                newCallDBId,
                                3,
                                cdrItem.SourceDN,
                                cdrItem.DestDN,
                                EndpointTypeToDNTypeConverter.Convert((EndpointType)cdrItem.DestDNType!),
                                (cdrItem.DestDNType == EndpointType.LongestWaitingAgent
                                    ? sourcePartInfo.DisplayName
                                    : destPartInfo.DisplayName),
                                destPartInfo.CallerNumber,
                                cdrItem.StartedDateTime,
                                cdrItem.AnsweredDateTime,
                                cdrItem.TerminatedDateTime,
                                cdrItem.AnsweredDateTime == null ? 5 : 0,
                                cdrItem.AnsweredDateTime == null ? 3 : 0,
                                destPartInfo.CRMContact,
                                cdrItem.ViaRole,
                                cdrItem.ViaDN,
                                cdrItem.ViaDNType == null
                                    ? (DNType?)null
                                    : EndpointTypeToDNTypeConverter.Convert((EndpointType)cdrItem.ViaDNType),
                                cdrItem.ViaDNName, cdrItem.ViaCallerId);
                            
                            Log.Trace("[CallFlowParser] Processing MyPhoneCallHistory Source Record: {0}",
                                sourceMyPhoneCallHistoryRecord);
                            if (await _dbSaver.SaveMyPhoneCallHistoryRecord(sourceMyPhoneCallHistoryRecord) < 0)
                            {
                                throw new Exception(String.Format("Failed to save MyPhoneCallHistory Source Record to DB : {0}", sourceMyPhoneCallHistoryRecord));
                            }
                        }
                    }

                    if (cdrItem.ReportedTerminatedReasonId != 2)
                    {
                        // Only user destinations get an owner-side history row, of type 2 when
                        // answered and type 1 when not, with the source as the other party.
                        if (cdrItem.DestDNType == EndpointType.User)
                        {
                            var myPhoneCallHistoryRecord = new MyPhoneCallHistoryRecord(
                                newCallDBId,
                                cdrItem.AnsweredDateTime != null ? 2 : 1,
                                cdrItem.DestDN,
                                cdrItem.SourceDN,
                                EndpointTypeToDNTypeConverter.Convert((EndpointType)cdrItem.SourceDNType!),
                                cdrItem.SourceDNType == EndpointType.Other && cdrItem.SourceDN == "QCB"
                                    ? cdrItem.TargetPrivateDisplayName ?? sourcePartInfo.DisplayName
                                    : (cdrItem.DestDisplayNameOfSource ?? "") != "" ? cdrItem.DestDisplayNameOfSource : sourcePartInfo.DisplayName,
                                sourcePartInfo.CallerNumber,
                                cdrItem.StartedDateTime,
                                cdrItem.AnsweredDateTime,
                                cdrItem.TerminatedDateTime,
                                cdrItem.AnsweredDateTime == null ? 5 : 0,
                                cdrItem.AnsweredDateTime == null ? 3 : 0,
                                sourcePartInfo.CRMContact,
                                cdrItem.ViaRole,
                                cdrItem.ViaDN,
                                cdrItem.ViaDNType == null
                                    ? (DNType?)null
                                    : EndpointTypeToDNTypeConverter.Convert((EndpointType)cdrItem.ViaDNType),
                                cdrItem.ViaDNName, cdrItem.ViaCallerId);

                            // Raise an event for calls to Ring Groups and Queues only if they are not missed
                            if (!(cdrItem.IsQueueOrRingGroupCall &&
                                  missedCDRs.Any(l => l.SegmentId > cdrItem.SegmentId &&
                                                      l.SourceDN == cdrItem.SourceDN && l.DestDN == cdrItem.DestDN &&
                                                      l.SourceDNType == cdrItem.SourceDNType && l.DestDNType == cdrItem.DestDNType)))
                            {
                                // The event marks the call as one of several whenever the reported
                                // and missed CDRs together number more than one. An exception
                                // inside it is rethrown and ends this call's transaction.
                                FireCallEndedEvent(myPhoneCallHistoryRecord, cdrsToReport.Count + missedCDRs.Count > 1, cdrItem.IsQueueOrRingGroupCall, cdrItem.CallHistoryId);
                            }

                            Log.Trace("[CallFlowParser] Processing MyPhoneCallHistory Destination Record: {0}",
                                myPhoneCallHistoryRecord);
                            if (await _dbSaver.SaveMyPhoneCallHistoryRecord(myPhoneCallHistoryRecord) < 0)
                            {
                                throw new Exception(String.Format("Failed to save MyPhoneCallHistory Destination Record to DB : {0}", myPhoneCallHistoryRecord.ToString()));
                            }
                        }
                    }
                }
            }

            // Each missed CDR writes an incoming-unanswered row, type 1, owned by its destination.
            // This happens only when the segment it was created from exists, was not to a queue,
            // and was never answered. Missed CDRs to LongestWaitingAgent are skipped.
            foreach (var cdrItem in missedCDRs)
            {
                if (cdrItem.DestDNType != EndpointType.LongestWaitingAgent)
                {
                    var missedCall = cdrItemsAll.FirstOrDefault(l => l.SegmentId == cdrItem.CreatedFromSegmentId);
                    if (missedCall != null && !missedCall.DestIsQueue() && missedCall.AnsweredDateTime == null)
                    {
                        // Despite its name, destDn holds the lookup of the missed CDR's source DN,
                        // which becomes the other party of the row.
                        using var destDn = _PhSys.GetDNByNumber(cdrItem.SourceDN);
                        var sourcePartInfo = new ParticipantInfo();
                        if (destDn != null)
                        {
                            var callerDnType = cdrItem.SourceDNType ?? EndpointType.User;
                            sourcePartInfo = GetDnInfo(destDn, cdrItem.SourceCallerNumber, ref callerDnType);
                            if (sourcePartInfo.DisplayName != "")
                            {
                                cdrItem.SourcePhoneSystemDisplayName = sourcePartInfo.DisplayName;
                            }

                            // For external sources the name is chosen in order:
                            // DestDisplayNameOfSource, then SourceDisplayName, then the external
                            // number; the caller number is always the external number.
                            if (cdrItem.SourceDNType == EndpointType.ExternalLine && cdrItem.SourceDisplayName != null)
                            {
                                sourcePartInfo.DisplayName = (cdrItem.DestDisplayNameOfSource ?? "") != "" ? cdrItem.DestDisplayNameOfSource :
                                    cdrItem.SourceDisplayName != ""
                                        ? cdrItem.SourceDisplayName
                                        : cdrItem.GetExternalSourceNumber();
                                sourcePartInfo.CallerNumber = cdrItem.GetExternalSourceNumber();
                            }

                            sourcePartInfo.CRMContact = GetCrmInfo(call.CallHistoryId, sourcePartInfo.CallerNumber)?.CRMContact;

                            var myPhoneCallHistoryRecord = new MyPhoneCallHistoryRecord(
                                newCallDBId,
                                1,
                                cdrItem.DestDN,
                                cdrItem.SourceDN,
                                EndpointTypeToDNTypeConverter.Convert((EndpointType)cdrItem.SourceDNType!),
                                cdrItem.SourceDNType == EndpointType.Other && cdrItem.SourceDN == "QCB"
                                    ? cdrItem.TargetPrivateDisplayName ?? sourcePartInfo.DisplayName
                                    : (cdrItem.DestDisplayNameOfSource ?? "") != "" ? cdrItem.DestDisplayNameOfSource : sourcePartInfo.DisplayName,
                                sourcePartInfo.CallerNumber,
                                cdrItem.StartedDateTime,
                                cdrItem.AnsweredDateTime,
                                cdrItem.TerminatedDateTime,
                                cdrItem.AnsweredDateTime == null ? 5 : 0,
                                cdrItem.AnsweredDateTime == null ? 3 : 0,
                                sourcePartInfo.CRMContact,
                                cdrItem.ViaRole,
                                cdrItem.ViaDN,
                                cdrItem.ViaDNType == null
                                    ? (DNType?)null
                                    : EndpointTypeToDNTypeConverter.Convert((EndpointType)cdrItem.ViaDNType),
                                cdrItem.ViaDNName, cdrItem.ViaCallerId);

                            // Raise an event for calls to Ring Groups and Queues only if they are not missed
                            if (!(cdrItem.IsQueueOrRingGroupCall &&
                                  missedCDRs.Any(l => l.SegmentId > cdrItem.SegmentId &&
                                                      l.SourceDN == cdrItem.SourceDN && l.DestDN == cdrItem.DestDN &&
                                                      l.SourceDNType == cdrItem.SourceDNType && l.DestDNType == cdrItem.DestDNType)))
                            {
                                FireCallEndedEvent(myPhoneCallHistoryRecord, cdrsToReport.Count + missedCDRs.Count > 1, cdrItem.IsQueueOrRingGroupCall, cdrItem.CallHistoryId);
                            }

                            Log.Trace("[CallFlowParser] Processing MyPhoneCallHistory Missed Call Record: {0}",
                                myPhoneCallHistoryRecord);
                            if (await _dbSaver.SaveMyPhoneCallHistoryRecord(myPhoneCallHistoryRecord) < 0)
                            {
                                throw new Exception(String.Format("Failed to save MyPhoneCallHistory Missed Call Record to DB : {0}", myPhoneCallHistoryRecord.ToString()));
                            }
                        }
                    }
                }
            }

            try
            {
                // Errors in this block, from the parameter update or the CDR export, are only
                // logged, so they never roll back the call's saved rows.
                PhoneSystem.Root.SetParameter("ERPSTATS_CALLS_PER_DAY", "1");

                if (_cdr_rec.Enabled)
                {
                    Log.Trace("CDR: writing data...");

                    _cdr_rec.WriteCDR(newCallDBId, cdrsToReport, missedCDRs);

                    Log.Trace("CDR: data are written");
                }
            }
            catch (Exception ie)
            {
                Log.Exception(ie);
            }

            // The binding step runs when IsAfter reports that this call does not come after the
            // last one processed, so the CDRs kept from earlier calls still apply. It must run
            // before the clearing step below, which discards those CDRs.
            if (!call.IsAfter(lastCallHistoryId))
            {
                if (cdrListToCheckForUnboundRecs.Count > 0 && unboundRecListFinished.Count > 0)
                {
                    // Bind potential orphan recs from the previous CallHistoryIds
                    foreach (var cdrItem in cdrListToCheckForUnboundRecs.Where(cdr =>
                                 unboundRecListFinished.Any(r => r.SegmentId == cdr.SegmentId)))
                    {
                        EndpointType sourceDnType = EndpointType.User, destDnType = EndpointType.User;

                        if (cdrItem.SourceDNType != null)
                        {
                            sourceDnType = (EndpointType)cdrItem.SourceDNType;
                        }

                        if (cdrItem.DestDNType != null)
                        {
                            destDnType = (EndpointType)cdrItem.DestDNType;
                        }
                        else if (cdrItem.DestDNType == null)
                        {
                            destDnType = EndpointType.Unknown;
                        }

                        using var sourceDn = _PhSys.GetDNByNumber(cdrItem.SourceDN);
                        using var destDn = _PhSys.GetDNByNumber(cdrItem.DestDN ?? cdrItem.DestDialing);
                        {
                            var sourcePartInfo = new ParticipantInfo();
                            var destPartInfo = new ParticipantInfo();

                            if (sourceDn != null)
                            {
                                sourcePartInfo = GetDnInfo(sourceDn, cdrItem.SourceCallerNumber, ref sourceDnType);
                                if (sourcePartInfo.DisplayName != "")
                                {
                                    cdrItem.SourcePhoneSystemDisplayName = sourcePartInfo.DisplayName;
                                }
                                if (sourceDnType == EndpointType.ExternalLine && cdrItem.SourceDisplayName != null)
                                {
                                    sourcePartInfo.DisplayName =
                                        cdrItem.SourceDisplayName != ""
                                            ? cdrItem.SourceDisplayName
                                            : cdrItem.GetExternalSourceNumber();
                                    sourcePartInfo.CallerNumber = cdrItem.SourceNumber;
                                }

                                sourcePartInfo.DIDNumber = cdrItem.SourceDIDNumber ?? "";
                            }

                            // Unlike the main loop, the shown destination is taken from
                            // DestDisplayName, then DestDialing, then TargetDialing.
                            string cd = (cdrItem.DestDisplayName ?? cdrItem.DestDialing ?? cdrItem.TargetDialing) ?? "" ;

                            destPartInfo = GetDnInfo(destDn, cd == "" ? cdrItem.DestCallerNumber : cd,
                                ref destDnType);
                            if (destPartInfo.DisplayName != "")
                            {
                                cdrItem.DestPhoneSystemDisplayName = destPartInfo.DisplayName;
                            }

                            if (destPartInfo.CallerNumber == null && destDnType == EndpointType.User && cd != "")
                            {
                                destPartInfo.CallerNumber = "Ext." + cd;
                            }
                            else if (destPartInfo.CallerNumber == null && destDnType == EndpointType.User && cd == "")
                            {
                                destPartInfo.CallerNumber = "Ext." + destPartInfo.Dn;
                            }
                            else if (destDnType == EndpointType.ExternalLine || destDnType == EndpointType.Trunk ||
                                     destDnType == EndpointType.Unknown)
                            {
                                destPartInfo.DisplayName = cd;
                                destPartInfo.CallerNumber = cdrItem.DestDialing ?? cdrItem.TargetDialing;
                                destPartInfo.Dn =
                                    destDnType == EndpointType.Unknown ? "EndCall" : destPartInfo.Dn;
                            }
                            
                            destPartInfo.DIDNumber = cdrItem.DestDIDNumber ?? "";
                            
                            if (!string.IsNullOrEmpty(cdrItem.TargetDialing))
                            {
                                foreach (var dialCode in _DialCodes)
                                {
                                    if (!string.IsNullOrEmpty(dialCode.Prefix) &&
                                        cdrItem.TargetDialing.StartsWith(dialCode.Prefix, StringComparison.Ordinal))
                                    {
                                        destPartInfo.Dn = "SPEC";
                                        destPartInfo.DisplayName = dialCode.DNName == "HoursOverride" && (cdrItem.TargetDialing ?? "") != "" ? cdrItem.TargetDialing : dialCode.Prefix;
                                        destPartInfo.CallerNumber = dialCode.DNName;
                                        cdrItem.DestServiceCodeDnName = dialCode.DNName + ";EndCall";
                                        destPartInfo.DnType = (int)EndpointType.ServiceCode;
                                        if (cdrItem.TerminatedReasonId == 1)
                                        {
                                            cdrItem.ReportedTerminatedReasonId = 6;
                                            cdrItem.ReportedTerminatedReason = CallSegment.Action.TerminatedByDst.ToString();
                                        }
                                        break;
                                    }
                                }
                            }

                            // Recordings are bound only when the kept CDR belongs to the same root
                            // call as the current call.
                            if (unboundRecListFinished.Any(r =>
                                    cdrListToCheckForUnboundRecs.Any(l =>
                                        l.RootCallHistoryId == call.RootCallHistoryId &&
                                        l.SegmentId == cdrItem.SegmentId &&
                                        r.SegmentId == cdrItem.SegmentId)))
                            {
                                var recSegmentIds = unboundRecListFinished
                                    .Where(r => r.SegmentId == cdrItem.SegmentId)
                                    .Select(r => r.SegmentId)
                                    .Distinct()
                                    .ToArray();

                                foreach (var recSegmentId in recSegmentIds)
                                {
                                    var RecStarted = unboundRecListFinished
                                        .Where(r => r.SegmentId == recSegmentId && r.Ison == 1)
                                        .Min(r => r.EventDateTime);
                                    var RecFinished = unboundRecListFinished
                                        .Where(r => r.SegmentId == recSegmentId && r.Ison == 0)
                                        .Max(r => r.EventDateTime);
                                    var FileName = unboundRecListFinished
                                        .Where(r => r.SegmentId == recSegmentId && r.Ison == 0)
                                        .Max(r => r.FileName);

                                    var recType = 0;
                                    if (cdrItem.SourceDNType == EndpointType.ExternalLine)
                                    {
                                        recType = 1;
                                    }
                                    else if (cdrItem.DestDNType == EndpointType.ExternalLine)
                                    {
                                        recType = 2;
                                    }

                                    // The recording is attached to the source participant id saved
                                    // for this CDR earlier, when the CDR was first reported.
                                    var rec = new Metadata.Recording(
                                        cdrItem.SourceParticipantDBId,
                                        FileName,
                                        RecStarted.Value,
                                        RecFinished.Value,
                                        recType);
                                    Log.Trace("[CallFlowParser] Processing Recording: {0}", rec);
                                    if ((rec.DBId = await _dbSaver.SaveRecording(rec)) < 0)
                                    {
                                        throw new Exception(String.Format("Failed to save Recording to DB : {0}", rec.ToString()));
                                    }

                                    if (sourcePartInfo != null && destPartInfo != null)
                                    {
                                        sourcePartInfo.CRMContact = GetCrmInfo(call.CallHistoryId, sourcePartInfo.CallerNumber)?.CRMContact;
                                        // Despite the variable names, the row flagged true carries
                                        // the source participant details and the one flagged false
                                        // carries the destination.
                                        var destRecPart = new RecordingParticipant(
                                            rec.DBId,
                                            sourcePartInfo.DnType,
                                            sourcePartInfo.Dn,
                                            sourcePartInfo.CallerNumber,
                                            sourcePartInfo.DisplayName,
                                            sourcePartInfo.DIDNumber,
                                            true,
                                            sourcePartInfo.CRMContact);
                                        Log.Trace("[CallFlowParser] Processing Recording Participant: {0}", destRecPart);
                                        if ((destRecPart.DBId = await _dbSaver.SaveRecordingParticipant(destRecPart)) < 0)
                                        {
                                            throw new Exception(String.Format("Failed to save Recording Participant to DB : {0}", destRecPart.ToString()));
                                        }

                                        destPartInfo.CRMContact = GetCrmInfo(call.CallHistoryId, destPartInfo.CallerNumber)?.CRMContact;
                                        var sourceRecPart = new RecordingParticipant(
                                            rec.DBId,
                                            destPartInfo.DnType,
                                            destPartInfo.Dn,
                                            destPartInfo.CallerNumber,
                                            destPartInfo.DisplayName,
                                            destPartInfo.DIDNumber,
                                            false,
                                            destPartInfo.CRMContact);
                                        Log.Trace("[CallFlowParser] Processing Recording Participant: {0}", sourceRecPart);
                                        if ((sourceRecPart.DBId = await _dbSaver.SaveRecordingParticipant(sourceRecPart)) < 0)
                                        {
                                            throw new Exception(String.Format("Failed to save Recording Participant to DB : {0}", sourceRecPart.ToString()));
                                        }

                                        recsToTranscribe.TryAdd(rec.Url, CreateRecInfo(rec.DBId, call, sourcePartInfo, destPartInfo, cdrItem));
                                    }

                                    // Remove the rec from list so it won't be assigned to other cdrItem
                                    unboundRecListFinished.RemoveAll(r => r.SegmentId == cdrItem.SegmentId);
                                }
                            }
                        }
                    }
                }
            }

            // Moving on to a later call history id discards the kept CDRs and empties the caller's
            // unbound-recording list, which ProcessData returns, so only recordings that arrive
            // from now on can be bound.
            if (lastCallHistoryId != "" && call.IsAfter(lastCallHistoryId))
            {
                // This is a new CallHistoryId. Keep Cdrs only with same RootCallId
                cdrListToCheckForUnboundRecs.Clear();

                // Remove unbound recordings. Leave only the new ones that could be relevant to the new CallHistoryId
                unboundRecListFinished.Clear();
            }

            // The CDRs of this call become the carry-over set, and the id is stored as the
            // reference for the next call.
            cdrListToCheckForUnboundRecs.AddRange(cdrsToReport);

            // Store the last parsed callHistoryId so we know which is the previous in the next ProcessData loop
            lastCallHistoryId = call.CallHistoryId;
            return seqOrder;
        }

        /// <summary>
        /// Builds the statistics entry for a recording. The origin DN is kept only when it resolves
        /// to a queue or a ring group, and is otherwise stored as an empty string.
        /// </summary>
        private RecInfo CreateRecInfo(int id, Call call, ParticipantInfo source, ParticipantInfo dest, CDR cdr)
        {
            var originDn = cdr.CreatedOriginDN;
            using var dn = _PhSys.GetDNByNumber(originDn);
            if (dn is not (Queue or RingGroup))
                originDn = null;
            
            return new RecInfo(
                id,
                call.CallHistoryId,
                originDn ?? "",
                source.Dn,
                source.CallerNumber,
                source.DisplayName,
                dest.Dn,
                dest.CallerNumber,
                dest.DisplayName);
        }

        /// <summary>
        /// Raises the call-ended notification from a history row. The call id is the second part of
        /// the history id split on underscores; for example, abc_42_x gives 42, and an id without
        /// an underscore gives an empty string. Missing start or end times throw, and the exception
        /// is logged and rethrown to the caller.
        /// </summary>
        private static void FireCallEndedEvent(MyPhoneCallHistoryRecord myPhoneRec, bool isPartOfMultipleCalls, bool isQueueOrRingGroupCall, string callHistoryId)
        {
            try
            {
                Log.Trace("Invoking OnCallEnded event");
                var items = callHistoryId.Split('_');
                var CallId = items.Length > 1 ? items[1] : "";
                CHReceiver.FireCallEndedEvent(new CallEndedEventArgs {
                    CallId = CallId,
                    CallType = (CallType)myPhoneRec.CallType,
                    DnOwner = myPhoneRec.DnOwner,
                    StartTime = myPhoneRec.StartTime!.Value,
                    EndTime = myPhoneRec.EndTime!.Value,
                    EstablishedTime = myPhoneRec.EstablishedTime,
                    PartyCallerId = myPhoneRec.PartyCallerId,
                    PartyName = myPhoneRec.PartyName,
                    PartyDNType = myPhoneRec.PartyDnType,
                    IsQueueOrRingGroupCall = isQueueOrRingGroupCall,
                    IsPartOfMultipleCalls = isPartOfMultipleCalls
                });
                Log.Trace("OnCallEnded event successfully invoked");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }

        /// <summary>
        /// Handles an incoming quality report. If the call has not been saved yet, the SAVE
        /// sentinel waits for ProcessData. If a call id is already waiting, it is removed and the
        /// report is linked in the background. If another sentinel is already there, nothing
        /// changes.
        /// </summary>
        public void UpdateQualityRecord(string historyId)
        {
            if (_history2call.TryAdd(historyId, CALL_QUALITY_SAVE))
            {
                // Awaiting cdr
                Log.Trace("[QM] Save pending: " + historyId);
            }
            else if (_history2call.TryGetValue(historyId, out var callId) && callId > 0)
            {
                // Storing
                _history2call.TryRemove(historyId, out _);
                Log.Trace($"[QM] Saving ({callId}): {historyId}");
                _ = Task.Run(() => LinkQualityReport(callId, historyId));
            }
        }

        /// <summary>
        /// Links the quality rows that have no call yet to the call id, then flags that call's
        /// history rows as having a quality report. It runs unawaited, so its errors are only
        /// logged.
        /// </summary>
        private async Task LinkQualityReport(int callId, string historyId)
        {
            try
            {
                // The call_id IS NULL condition means rows that are already linked are never moved
                // to another call.
                await _database.ExecuteScalarAsync(
                    "UPDATE cl_quality SET call_id = :call_id WHERE call_history_id = :call_history_id AND call_id IS NULL", new NpgsqlParameter[] {
                        new NpgsqlParameter<int>(":call_id", callId),
                        new NpgsqlParameter<string>(":call_history_id", historyId)
                    });
                await _database.ExecuteScalarAsync("UPDATE myphone_callhistory_v14 SET has_quality_report = TRUE WHERE call_id = :call_id",
                    new NpgsqlParameter[] {new NpgsqlParameter<int>(":call_id", callId)});
                Log.Trace($"[QM] Updated cl_quality: {callId} <--> {historyId}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Mirrors UpdateQualityRecord. It leaves a DISCARD sentinel when the call is not saved
        /// yet. When a call id is already waiting, it only removes that id, so the report is never
        /// linked.
        /// </summary>
        public void DiscardQualityRecord(string historyId)
        {
            if (_history2call.TryAdd(historyId, CALL_QUALITY_DISCARD))
            {
                // Awaiting cdr
                Log.Trace("[QM] Discard pending: " + historyId);
            }
            else if (_history2call.TryGetValue(historyId, out var advice) && advice > 0)
            {
                // Already have the number of the call: dont save anything
                _history2call.TryRemove(historyId, out _);
                Log.Trace($"[QM] Discarded ({advice}): {historyId}");
            }
        }

        #region JCalls

        /// <summary>
        /// Returns null when no group contains the index.
        /// </summary>
        public PbxCall GetPbxCall(string idx)
        {
            var jc = FindJoinedFor(idx);
            return jc?.GetCall(idx);
        }

        /// <summary>
        /// Finds the group that contains the id, or creates and registers a new group seeded with
        /// it.
        /// </summary>
        private JoinedCall GetJoinedCall(string pi)
        {
            var retval = FindJoinedFor(pi);
            if (retval == null)
            {
                retval = _joinedCallFactory(pi);
                _joined.Add(retval);
            }

            return retval;
        }

        //Metodo di culata attivazione cross mappamento id
        public void JoinMeIn(PbxCall pc)
        {
            //prima cerco se ho delle chiamate che mi contengono già
            foreach (var jc in _joined)
            {
                // The first group that already contains the index adopts the call, and only when
                // no group contains it is a new group created and registered.
                if (jc.IsJoinedToMe(pc.Index))
                {
                    pc._joined_call = jc;
                    return;
                }
            }

            var ncall = _joinedCallFactory(pc.Index);
            pc._joined_call = ncall;
            _joined.Add(ncall);
        }

        /// <summary>
        /// A linear search of all open groups; the first group that claims the index wins.
        /// </summary>
        public JoinedCall FindJoinedFor(string idx)
        {
            return _joined.FirstOrDefault(jc => jc.IsJoinedToMe(idx));
        }

        /// <summary>
        /// Folds the donor's group into the receptor's group. If both resolve to the same group,
        /// including when neither is known, nothing happens. A missing receptor group is created
        /// first. A donor without a group is simply added to the receptor as a single call.
        /// </summary>
        public void MergeCalls(string receptor, string donor)
        {
            var jreceptor = FindJoinedFor(receptor);
            var jdonor = FindJoinedFor(donor);

            if (jreceptor == jdonor) return;

            if (jreceptor == null)
            {
                jreceptor = _joinedCallFactory(receptor);
                _joined.Add(jreceptor);
            }

            if (jdonor != null)
            {
                jdonor.JoinInto(jreceptor);
                _joined.Remove(jdonor);
            }
            else
            {
                jreceptor.AddPbxCall(donor, null);
            }
        }

        #endregion

#pragma warning disable S3011

        /// <summary>
        /// Marks the party as a service endpoint with the DN SPEC, carrying the dial-code name as
        /// its caller number, for the first prefix that starts the origin dial string. If the
        /// caller is null or nothing matches, the party is left unchanged.
        /// </summary>
        public static void FillServiceEndpointInfo(PartyInfo partyInfo, Participant caller)
        {
            if (caller == null) return;

            if (!String.IsNullOrEmpty(caller.origin_dial))
            {
                foreach (var item in _DialCodes)
                    if (!String.IsNullOrEmpty(item.Prefix) &&
                        caller.origin_dial.StartsWith(item.Prefix, StringComparison.Ordinal))
                    {
                        partyInfo.DN = "SPEC";
                        partyInfo.CallerNumber = item.DNName;
                        return;
                    }
            }
        }

#pragma warning restore S3011

        //Get the correct Displayname and Callerid of a participant
        public void AdjustParticipant(RoutingPoint party, CHEvent evt)
        {
            // Queues get their configured name and users get their first and last name. Any
            // exception is logged rather than thrown, so one bad participant does not stop event
            // handling.
            try
            {
                var info = party?._info;
                if (info == null) return;
                    
                // Get the real name of the queue
                if (info.DNType == EndpointType.Queue)
                {
                    using var dn = _PhSys.GetDNByNumber(info.DN);
                    var queue = dn as Queue;
                    if (queue != null)
                        info.DisplayName = queue.Name;
                }
                else if (info.DNType == EndpointType.User)
                {
                    using var dn = _PhSys.GetDNByNumber(info.DN);
                    var extension = dn as Extension;
                    if (extension != null)
                    {
                        info.FirstLastName = extension.GetName();
                    }
                }

                // getting Billing code for participants if enabled
                if (!String.IsNullOrEmpty(_BillingCode))
                {
                    if (party is Participant p && !String.IsNullOrEmpty(p.origin_dial))
                    {
                        // The billing code is the text after the first occurrence of the
                        // configured code in the origin dial string; for example, code #77 in
                        // 0044123#77456 gives 456.
                        var i = p.origin_dial.IndexOf(_BillingCode, StringComparison.Ordinal);
                        if (i >= 0)
                            p.billing_code = p.origin_dial.Substring(i + _BillingCode.Length);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("AdjustParticipant caught exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Undoes the subscriptions made at construction (the CDR recorder's too), so the static
        /// CRM event no longer keeps this instance alive, and releases the debug parameter.
        /// </summary>
        public void Dispose()
        {
            CrmContactForCall.OnCrmContactFound -= OnCrmContactFound;
            _PhSys.Updated -= _PhSys_Updated;
            _cdr_rec.Dispose();
            _debug.Dispose();
        }

        /// <summary>
        /// The values written to the S_RECORDINGDATA record of one recording; Id becomes
        /// recording_id and OriginDn is empty unless the origin is a queue or a ring group.
        /// </summary>
        public record RecInfo(
            int Id,
            string callHistoryId,
            string OriginDn,
            string CallerDn,
            string CallerNumber,
            string CallerName,
            string CalleeDn,
            string CalleeNumber,
            string CalleeName);
    }
}
