/*
 * Keeps a CRM system informed of outside calls and logs each one when it ends. Phone-system change
 * events arrive through Root_Updated and Root_Deleted. Connection events build one CallData per
 * CallID in _callDataMap and start one background contact lookup per call, whose progress is kept
 * in _contactLookupStateMap. When the external-line leg is deleted, the call is handed on once
 * both the call has ended and the lookup has finished. PostCallData may hold it in
 * _waitingForRecording until its S_RECORDINGDATA statistics reach a final state, and then queues
 * it in the bounded buffer block. ProcessCallJournalingEvents drains that buffer in batches and
 * reports each call through the default CRM processor.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;
using Npgsql;
using Integration.Crm.Engine;
using SOLLAVEX.Configuration;
using Extension = SOLLAVEX.Configuration.Extension;
using Integration.Crm.CallProcessing;
using Integration.Crm.NumberProcessors;
using Integration.Crm.Storing;


namespace Integration.Crm
{
    using System.Collections.Concurrent;

    /// <summary>
    /// Hosted service whose event handlers, lookup tasks and journaling loop run on different
    /// threads, so call data is kept in concurrent maps and the recording wait list is guarded by a
    /// lock on itself.
    /// </summary>
    internal sealed class CallProcessingService : IHostedService, IDisposable
    {
        /// <summary>
        /// Upper bound on queued journaling records; once it is reached, Post returns false and the
        /// call is logged as discarded rather than blocking the event handler.
        /// </summary>
        private const int JournalingServiceQueueCapacity = 256;

        /// <summary>
        /// Minimum caller-number length for a lookup; 0, which is also the result of an unparsable
        /// value, turns off all call processing in ShouldProcess.
        /// </summary>
        private int _phoneBookMinMatch;

        private bool _phonebookLastFirst;

        /// <summary>
        /// Keyed by CallID; an entry exists from the start of a call's contact lookup until both
        /// the lookup result and the ended call have been joined, or until the lookup fails or is
        /// cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<int, ContactLookupState> _contactLookupStateMap;

        private readonly ProcessorChainFactory _processorChainFactory;
        private readonly Tenant _tenant;
        private readonly ICrmProcessorFactory _crmProcessorFactory;
        /// <summary>
        /// Producer side is PostCallData and the recording-statistics handler; the only consumer is
        /// ProcessCallJournalingEvents, which ends after Complete is called and the block is empty.
        /// </summary>
        private readonly BufferBlock<CallData> _callDataBufferBlock;
        /// <summary>
        /// Live calls keyed by CallID, from their first relevant leg until the external-line leg is
        /// deleted.
        /// </summary>
        private readonly ConcurrentDictionary<int, CallData> _callDataMap;
        private readonly QuareZa.ILicenseService _licenseService;
        private readonly IPhoneSystem _phoneSystem;
        private readonly ILogger<CallProcessingService> _logger;
        private readonly ExtensionUtils.IDbOperationAsync _dbService;
        private readonly _BRIVOLIA.ExtensionUtils.ExternalLinks.IRecordingExternalLinkService _linkService;
        /// <summary>
        /// Ended calls keyed by CallHistoryId whose recording statistics are not final yet; always
        /// accessed under lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, CallData> _waitingForRecording = new();
        /// <summary>
        /// True when VMAIL_TRANSCRIBE_ENGINE is set and not "None"; while true, recording
        /// statistics in the created or processing state hold back journaling.
        /// </summary>
        private bool RecordingProcessingEnabled { get; set; }
        private Task _processCallJournalingEventsTask = Task.CompletedTask;
        private Task _cleanStatsTask = Task.CompletedTask;
        /// <summary>
        /// Cancelled only at the end of StopAsync, so journaling requests already running are not
        /// cut short, while lookup tasks and the statistics cleaner are.
        /// </summary>
        private readonly CancellationTokenSource _stopToken = new();
        /// <summary>
        /// Age after which recording statistics are treated as stale by CleanStatsTask; set from
        /// VMAIL_TRANSCRIBE_TIMEOUT in minutes, with 10 as the fallback.
        /// </summary>
        private TimeSpan _statTimeToLive = TimeSpan.FromMinutes(10);
        public CallProcessingService(ProcessorChainFactory processorChainFactory, ICrmProcessorFactory crmProcessorFactory,
            ExtensionUtils.IDbOperationAsync dbService, QuareZa.ILicenseService licenseService, IPhoneSystem phoneSystem,
            _BRIVOLIA.ExtensionUtils.ExternalLinks.IRecordingExternalLinkService linkService, ILogger<CallProcessingService> logger)
        {
            _dbService = dbService;
            _contactLookupStateMap = new();
            _processorChainFactory = processorChainFactory;
            _tenant = phoneSystem.GetTenant();
            _crmProcessorFactory = crmProcessorFactory;

            // The bound makes Post fail fast instead of buffering without limit when the CRM is
            // slow.
            _callDataBufferBlock = new BufferBlock<CallData>(new DataflowBlockOptions { BoundedCapacity = JournalingServiceQueueCapacity });
            _callDataMap = new();
            _licenseService = licenseService;
            _phoneSystem = phoneSystem;
            _linkService = linkService;
            _logger = logger;
        }

        public override string ToString()
        {
            return "Call Processing service";
        }

        /// <summary>
        /// Builds the recording link, transcript and summary for a journaling record, or returns
        /// null when there is no recording id, no matching row, no string recording_url, or the
        /// link token fails.
        /// </summary>
        private async Task<RecordingData?> ReadRecording(int? recId)
        {
            if (!recId.HasValue) return null;

            var lnk = _phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC").TrimEnd('/');

            // A missing, unparsable or non-positive value falls back to 90 days; for example "0"
            // gives 90 and "30" gives 30.
            if (!int.TryParse(_phoneSystem.GetParameterValue("CRM_RECLINKS_VALID_FOR"), out int days) || days < 1)
                days = 90;

            RecordingData? res = null;
            // The callback runs per row and overwrites res, so with several rows the last readable
            // one is returned.
            await _dbService.ExecuteReaderAsync("select * from recordings where id_recording=:recId", new NpgsqlParameter[] { new NpgsqlParameter<int>("recId", recId.Value) }, (x) =>
            {
                try
                {
                    // The link is the trimmed WEB_ROOT_EXT_SEC root, then "/recording/", then a
                    // token for the file that expires after the chosen number of days.
                    if (x["recording_url"] is String s)
                        res = new RecordingData(recId.Value, lnk + "/recording/" + _linkService.GetTokenFromFile(s, TimeSpan.FromDays(days)), (x["transcription"] as string) ?? "", (x["summary"] as string) ?? "");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unknown error");
                }
                return Task.CompletedTask;
            });
            return res;
        }

        /// <summary>
        /// Consumer loop: each pass takes every queued record at once and reports them with bounded
        /// concurrency; the loop ends only when the block has been completed and emptied.
        /// </summary>
        private async Task ProcessCallJournalingEvents()
        {

            // OutputAvailableAsync returns false only after Complete and once the queue is empty,
            // which lets StopAsync await this task to drain pending records.
            while (await _callDataBufferBlock.OutputAvailableAsync())
            {
                try
                {
                    // TryReceiveAll takes the whole current backlog, so one CRM setup check and
                    // one concurrency limit apply to the batch.
                    if (_callDataBufferBlock.TryReceiveAll(out var callDatums))
                    {
                        var crmProcessorWrapper = _crmProcessorFactory.Default;
                        // Without a processor or template the batch already taken is dropped and
                        // the loop waits for the next records.
                        if (crmProcessorWrapper?.Processor == null)
                        {
                            _logger.LogDebug("CRM: Call Journaling event received, but CRM Processor is not available, discarding event.");
                            continue;
                        }

                        var processor = crmProcessorWrapper.Processor;
                        var template = crmProcessorWrapper.Template;
                        if (template == null)
                        {
                            _logger.LogDebug("CRM: Call Journaling event received, but CRM Processor doesn't have a template, discarding event.");
                            continue;
                        }
                        // Only templates that support the ReportCall scenario receive call
                        // records; the others fall through to the discard log below.
                        if (template.IsReportCallSupported())
                        {
                            // The template can set the number of parallel requests; without
                            // connection options two requests run at once.
                            var maxConcurrency = template.ConnectionOptions?.MaxCouncurrentRequests ?? 2;
                            _logger.LogInformation("CRM: about to report {Count} calls at maxConcurrency {Maxconcurrency}", callDatums.Count, maxConcurrency);

                            // Each record becomes a deferred task so that
                            // Util.RunWithMaxDegreeOfConcurrency decides when it starts.
                            var tasks = callDatums.Select<CallData, Func<Task<bool>>>((item) => async () =>
                            {
                                String firstName = string.Empty;
                                String lastName = string.Empty;
                                String emailAddress = string.Empty;
                                var ext = item.Extension;
                                using var dn = _phoneSystem.GetDNByNumber(ext);
                                if (dn is Extension extObj)
                                {
                                    firstName = extObj.FirstName;
                                    lastName = extObj.LastName;
                                    emailAddress = extObj.EmailAddress;
                                }

                                _logger.LogDebug("CRM: Triggering Call Journaling with values - CallType='{Type}' - PhoneNumber='{Number}' - ContactName='{Name}' - AgentExtension='{Ext}' - AgentFirstName='{Afn}' - AgentLastName='{Aln}' - AgentEmail='{Email}' - ContactRawData='{Rawdata}' - StartTime='{Start}' - EndTime='{End}' - EstablishedTime='{Established}'",
                                item.CallType, item.Number, item.ContactName, ext, firstName, lastName, emailAddress, item.ContactRawData, item.StartDt, item.EndDt, item.EstablishedDt);

                                // The recording is read from the database only when the record is
                                // reported, so a link token is made just before it is sent.
                                var ret = await processor.ReportCall(new()
                                {
                                    CallType = item.CallType,
                                    PhoneNumber = item.Number,
                                    ContactName = item.ContactName,
                                    AgentExtension = ext,
                                    AgentFirstName = firstName,
                                    AgentLastName = lastName,
                                    AgentEmail = emailAddress,
                                    QueueExtension = item.QueueExtension,
                                    ContactRawData = item.ContactRawData,
                                    StartTime = item.StartDt,
                                    EndTime = item.EndDt,
                                    EstablishedTime = item.EstablishedDt,
                                    Recording = await ReadRecording(item.RecordingId)
                                }, _stopToken.Token);
                                // The record is disposed once its report has returned.
                                item.Dispose();
                                return ret;
                            });

                            // run tasks with max concurrency
                            await Util.RunWithMaxDegreeOfConcurrency(maxConcurrency, tasks);
                            // Skips the unsupported-scenario log for batches that were reported.
                            continue;
                        }

                        _logger.LogDebug("CRM: Call Journaling event received, but CRM template doesn't implement the ReportCall scenario, discarding event.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "CRM: Error processing Call Journaling event");
                }
            }
        }

        /// <summary>
        /// Maps direction and answer state to the CRM call type; for example (true, false) gives
        /// InMissed and (false, true) gives OutAnswered.
        /// </summary>
        private static Integration.Crm.Engine.CallType GetCallType(bool isInbound, bool isConnected)
        {
            if (!isInbound)
            {
                if (!isConnected) return Integration.Crm.Engine.CallType.OutAbandoned;
                return Integration.Crm.Engine.CallType.OutAnswered;
            }

            if (!isConnected) return Integration.Crm.Engine.CallType.InMissed;
            return Integration.Crm.Engine.CallType.InAnswered;
        }

        /// <summary>
        /// Takes the first external line flagged as the active WebRTC bridge as the WebRTC endpoint
        /// number and stops looking; if none is flagged, the number is left as it is.
        /// </summary>
        void InitializeWebRTCExtension()
        {
            foreach (var externalLine in _phoneSystem.GetExternalLines())
            {
                if (externalLine.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1")
                {
                    WebRTCEndpointExtension.Instance.ExtensionNumber = externalLine.Number;
                    _logger.LogDebug("CRM: WebRTC Endpoint Extension Number set to: '{Number}'", externalLine.Number);
                    return;
                }
            }
        }

        /// <summary>
        /// Applies live changes of the parameters read in StartAsync and CleanStatsTask, so
        /// settings take effect without a restart.
        /// </summary>
        private void ProcessParameterChange(Parameter pr)
        {
            // int.TryParse writes 0 on failure, so a bad PHONEBOOK_MIN_MATCH value disables call
            // processing.
            if (pr.Name == "PHONEBOOK_MIN_MATCH")
                int.TryParse(pr.Value, out _phoneBookMinMatch);
            else if (pr.Name == "PHONEBOOK_LAST_FIRST")
                _phonebookLastFirst = pr.Value == "1";
            else if (pr.Name == "VMAIL_TRANSCRIBE_ENGINE")
            {
                // Same rule as in StartAsync: empty or "None" means no transcription, so
                // recordings are not waited on.
                RecordingProcessingEnabled = !string.IsNullOrEmpty(pr.Value) && pr.Value != "None";
            }
            else if (pr.Name == "VMAIL_TRANSCRIBE_TIMEOUT")
            {
                UpdateTtl(pr.Value);
            }
        }

        /// <summary>
        /// Gate for every connection insert, update and delete; the setting and licence checks
        /// apply to all legs, and the number checks apply only to external-line legs.
        /// </summary>
        private bool ShouldProcess(ActiveConnection connection)
        {
            // A minimum match of 0 turns off lookups and journaling alike, because the handlers do
            // nothing when this returns false.
            if (_phoneBookMinMatch == 0)
            {
                _logger.LogDebug("CRM: Contact matching is disabled in MC > Advanced > Contacts > Options, skipping CRM contact lookup...");
                return false;
            }

            if (!_licenseService.IsProfessional)
            {
                _logger.LogDebug("CRM: License doesn't allow CRM integrations, skipping CRM contact lookup...");
                return false;
            }

            if (connection.DN is ExternalLine)
            {
                var number = ProcessorChainFactory.GetNumberFromConnection(connection);
                // For example, with a minimum match of 7 the caller id "12345" (length 5) is
                // skipped.
                if (number.Length < _phoneBookMinMatch)
                {
                    _logger.LogDebug("CRM: Length of incoming CallerId '{Num}' is less than {Match} (PHONEBOOK_MIN_MATCH) - skipping CRM contact lookup...", number, _phoneBookMinMatch);
                    return false;
                }

                string emergencyNumbersString = _tenant.GetPropertyValue("EMERGENCY_NUMBERS");
                if (!string.IsNullOrEmpty(emergencyNumbersString))
                {
                    // The tenant list is split on commas and each entry is compared with the
                    // number exactly.
                    var emNumbers = emergencyNumbersString.Split(',');
                    if (emNumbers.Contains(number))
                    {
                        _logger.LogDebug("CRM: Call to emergency number '{Num}' detected - skipping CRM contact lookup...", number);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Starts one background contact lookup per CallID and returns its cancellation source, or
        /// null when a lookup for the call already exists.
        /// </summary>
        private CancellationTokenSource? ProcessActiveConnectionForContactLookup(ActiveConnection connection)
        {
            var state = new ContactLookupState();
            // TryAdd ensures that only the first external-line leg of a call starts a lookup;
            // later legs get null and keep the source already stored on the call.
            if (!_contactLookupStateMap.TryAdd(connection.CallID, state))
            {
                return null;
            }

            var cnSource = new CancellationTokenSource();
            // Fire-and-forget: results return through the processor callback and
            // ContactLookupCompleteHandler, not through this task.
            Task.Run(async () =>
            {
                // The lookup stops when the call ends (ProcessDeletedConnection cancels cnSource)
                // or when the service stops.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cnSource.Token, _stopToken.Token);
                var token = linked.Token;
                var sw = new Stopwatch();
                sw.Start();
                try
                {
                    var processor = _processorChainFactory.BuildProcessors(connection, ContactLookupCompleteHandler);
                    // When no processor chain is built for the connection, the state is removed so
                    // that the call is reported without waiting for a lookup.
                    if (processor == null)
                    {
                        _contactLookupStateMap.Remove(connection.CallID, out _);
                        return;
                    }

                    token.ThrowIfCancellationRequested();
                    var number = ProcessorChainFactory.GetNumberFromConnection(connection);
                    // Calls whose number is the live-chat caller id skip the phone book and use
                    // the caller_name value as the contact name.
                    var liveChatNumber = _phoneSystem.GetParameterValue("DEFAULT_LIVE_CHAT_CALLER_ID") ?? "LiveChat";
                    if (number == liveChatNumber)
                    {
                        var contactName = connection["caller_name"];
                        _logger.LogDebug("CRM: Number={Num}, connection={Con}, ContactName={Contact}", number, connection.ID, contactName);
                        state.SetContactName(contactName);
                        processor(false, [], contactName, "");
                        return;
                    }

                    var pbIds = connection["public_company_pb_refs"];
                    var contactName1 = connection["public_lookup_displayname_override"];

                    IEnumerable<PhoneBookEntry> pbEntries = [];
                    Dictionary<string, string> attachData = new();

                    // If phone-book references are already attached to the connection, they are
                    // reused instead of searching again; a non-numeric id makes int.Parse throw,
                    // which the general catch logs and turns into removal of the state.
                    if (!string.IsNullOrEmpty(pbIds))
                    {
                        _logger.LogDebug("CRM: ProcessActiveConnectionForContactLookup(). Already attached entries to connection: {Refs}, for number {Num}", pbIds, number);
                        string[] arrIds = pbIds.Split(',', StringSplitOptions.RemoveEmptyEntries);
                        // OfType drops ids that resolve to nothing or to another type.
                        pbEntries = arrIds.Select(x => _phoneSystem.GetByID<PhoneBookEntry>(int.Parse(x))).OfType<PhoneBookEntry>();
                    }
                    else
                    {
                        token.ThrowIfCancellationRequested();
                        _logger.LogDebug("CRM: ProcessActiveConnectionForContactLookup(). Starting local lookup for number {Num}", number);
                        using var tenant = _phoneSystem.GetTenant();
                        // The search is unlimited; any matches are attached to the connection as a
                        // comma-separated id list, for example entries 4 and 9 give "4,9".
                        pbEntries = tenant.FindContacts(number, uint.MaxValue);
                        if (pbEntries.Any())
                        {
                            // Recording the ids on the connection lets later lookups on the same
                            // connection take the attached-entries path above.
                            pbIds = string.Join<int>(',', pbEntries.Select(x => x.ID));
                            attachData.Add("public_company_pb_refs", pbIds);
                        }
                    }

                    // A display-name override on the connection takes priority; otherwise the
                    // first phone-book match supplies the name.
                    var displayName = GetDisplayName(pbEntries.FirstOrDefault());
                    if (displayName != "" && string.IsNullOrEmpty(contactName1))
                    {
                        contactName1 = displayName;
                    }

                    state.SetContactName(contactName1);
                    if (attachData.Count > 0)
                    {
                        // Failing to attach the references is ignored so that the lookup result is
                        // still delivered.
                        try
                        {
                            await connection.AttachConnectionData(attachData);
                        }
                        catch
                        {
                        }
                    }

                    _logger.LogDebug("CRM: LocalMatches={Refs}. Number={Num}, connection={Con}, ContactName={Contact}", pbIds, number, connection.ID, contactName1);
                    // Hands the local result to the processor chain, which later calls
                    // ContactLookupCompleteHandler with the final contact.
                    processor(false, pbEntries, contactName1, "");
                }
                catch (OperationCanceledException)
                {
                    // On cancellation or error the state is removed so that the call is posted
                    // directly when its external-line leg is deleted.
                    _contactLookupStateMap.Remove(connection.CallID, out _);
                    _logger.LogDebug("CRM: ProcessActiveConnectionForContactLookup(). Task has been cancelled");
                }
                catch (Exception ex)
                {
                    _contactLookupStateMap.Remove(connection.CallID, out _);
                    _logger.LogError(ex, "Unknown error");
                }

                sw.Stop();
                _logger.LogDebug("CRM: ProcessActiveConnectionForContactLookup(). Elapsed: {Elapsed}", sw.Elapsed);
            }, _stopToken.Token);
            return cnSource;
        }

        /// <summary>
        /// Formats a phone-book entry as "First Last" or "Last, First" depending on
        /// PHONEBOOK_LAST_FIRST and adds the company in brackets; for example Ann Lee of Acme gives
        /// "Lee, Ann (Acme)" or "Ann Lee (Acme)".
        /// </summary>
        public string GetDisplayName(PhoneBookEntry? pbe)
        {
            if (pbe == null)
                return "";

            // With both names empty, ", " trims to "" in last-first order, and the company alone
            // is then used as the name.
            var displayName = (_phonebookLastFirst
                                  ? Util.SanitizeName(pbe.LastName) + ", " + Util.SanitizeName(pbe.FirstName)
                                  : Util.SanitizeName(pbe.FirstName) + " " + Util.SanitizeName(pbe.LastName))
                              .Trim(',').Trim();

            if (!string.IsNullOrEmpty(pbe.CompanyName))
                displayName = string.IsNullOrEmpty(displayName)
                    ? Util.SanitizeName(pbe.CompanyName)
                    : displayName + " (" + Util.SanitizeName(pbe.CompanyName) + ")";
            return displayName ?? "";
        }

        /// <summary>
        /// Callback from the processor chain; joins the lookup result with the call and posts it
        /// once both are present.
        /// </summary>
        private void ContactLookupCompleteHandler(int callId, string contactName, string contactData)
        {
            if (_contactLookupStateMap.TryGetValue(callId, out var state))
            {
                // SetComplete returns the call data only when the call has already ended; a null
                // result means the call is still live, and ProcessDeletedConnection will post it
                // later.
                var result = state.SetComplete(contactName, GetCrmContactRawData(contactData) ?? "");
                if (result != null)
                {
                    _contactLookupStateMap.Remove(callId, out _);
                    if (!PostCallData(result))
                    {
                        _logger.LogWarning("CRM: Discarded call journaling due to queue capacity or service stop");
                    }
                }
            }
        }

        /// <summary>
        /// Follows the WebRTC bridge flag when lines change, so a bridge enabled later replaces the
        /// number chosen at start-up.
        /// </summary>
        private void ProcessExternalLineChange(ExternalLine externalLine)
        {
            // In case the active WebRTC bridge extension is changed, we would want to update the WebRTC extension number
            if (externalLine.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1"
                && WebRTCEndpointExtension.Instance.ExtensionNumber != externalLine.Number)
            {
                WebRTCEndpointExtension.Instance.ExtensionNumber = externalLine.Number;
                _logger.LogDebug("CRM: WebRTC Endpoint Extension Number set to: '{Number}'", externalLine.Number);
            }
        }

        /// <summary>
        /// Reads settings and starts the journaling consumer before subscribing to events, so the
        /// first posted call already has a reader and sees the current parameters.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            using var guard = _phoneSystem.InitializeStatistics("S_RECORDINGDATA").GetDisposer();
            var timeout = _phoneSystem.GetParameterValue("VMAIL_TRANSCRIBE_ENGINE");
            RecordingProcessingEnabled = !string.IsNullOrEmpty(timeout) && timeout != "None";
            InitializeWebRTCExtension();
            int.TryParse(_phoneSystem.GetParameterValue("PHONEBOOK_MIN_MATCH"), out _phoneBookMinMatch);
            _phonebookLastFirst = _phoneSystem.GetParameterValue("PHONEBOOK_LAST_FIRST") == "1";

            // Not awaited here; StopAsync awaits it after completing the buffer.
            _processCallJournalingEventsTask = ProcessCallJournalingEvents();

            // Inserted and Updated share one handler because a new object and a changed object are
            // processed the same way.
            _phoneSystem.Inserted += Root_Updated;
            _phoneSystem.Updated += Root_Updated;
            _phoneSystem.Deleted += Root_Deleted;
            _cleanStatsTask = CleanStatsTask(_stopToken.Token);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shutdown order matters: events are detached first so that no new calls arrive, the
        /// buffer is completed, lookups are finished, the queue is drained, and cancellation comes
        /// last.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("CRM: Stopping Call Processing Service");
            _phoneSystem.Deleted -= Root_Deleted;

            _phoneSystem.Inserted -= Root_Updated;
            _phoneSystem.Updated -= Root_Updated;

            // After Complete, every Post returns false, so records produced by lookups that finish
            // from here on are logged as discarded.
            _callDataBufferBlock.Complete();
            // Lets pending contact-lookup callbacks run before the journaling loop is awaited.
            await _processorChainFactory.Complete(); // process all contact lookup callbacks

            // Waits for every queued record to be reported while the stop token is still
            // uncancelled.
            await _processCallJournalingEventsTask;

            // Cancelling now ends lookup tasks still running and wakes the statistics cleaner from
            // its delay.
            _stopToken.Cancel();
            await _cleanStatsTask;
        }

        /// <summary>
        /// Parses the TTL in minutes; an unparsable value or one below 1 becomes 10, for example
        /// "abc" or "0" gives 10 minutes and "30" gives 30.
        /// </summary>
        private void UpdateTtl(string prm)
        {
            var res = int.TryParse(prm, out var val) ? val : 10;
            if (res < 1)
                res = 10;
            _statTimeToLive = TimeSpan.FromMinutes(res);
        }

        /// <summary>
        /// Runs once a minute until the stop token is cancelled and tidies old S_RECORDINGDATA
        /// records so that they do not build up.
        /// </summary>
        private async Task CleanStatsTask(CancellationToken token)
        {
            try
            {
                UpdateTtl(_phoneSystem.GetParameterValue("VMAIL_TRANSCRIBE_TIMEOUT"));
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                    using (var statistics = _phoneSystem.GetAllStatisticsRecords("S_RECORDINGDATA").GetDisposer())
                    {
                        foreach (var statistic in statistics)
                        {
                            // created_at is read as a UTC timestamp in the yyyyMMddHHmmss pattern;
                            // records whose value does not parse are deleted outright.
                            if (DateTimeOffset.TryParseExact(statistic["created_at"], "yyyyMMddHHmmss", null, DateTimeStyles.AssumeUniversal, out var created))
                            {
                                // With the default TTL, a record created 11 minutes ago is stale
                                // and one created 9 minutes ago is kept.
                                if ((DateTimeOffset.UtcNow - created) > _statTimeToLive)
                                {
                                    // mark stale statistics with created or processing state as failed, delete the rest of the statistics
                                    if (statistic["state"] is "created" or "processing")
                                    {
                                        _logger.LogInformation("CRM: Deleting outdated statistics with state={State}, recId={RecId}", statistic["state"], statistic["recording_id"]);
                                        statistic["state"] = "failed";
                                        statistic.update();
                                    }
                                    else
                                        statistic.Delete();
                                }
                            }
                            else
                            {
                                // Records whose creation time cannot be read can never age out, so
                                // they are removed here.
                                statistic.Delete();
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "CRM: Error cleaning recording statistics");
                    }
                    // Task.Delay throws when the token is cancelled; the empty catch below turns
                    // that into the end of the loop.
                    await Task.Delay(TimeSpan.FromMinutes(1), token);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extracts the ContactRawData property from the CRM contact JSON stored on a connection;
        /// empty input returns null, and JObject.Parse throws on text that is not a JSON object.
        /// </summary>
        private static String? GetCrmContactRawData(String? crmContact)
        {
            if (!string.IsNullOrEmpty(crmContact))
            {
                JObject? o = JObject.Parse(crmContact);
                return o?["ContactRawData"]?.ToString();
            }

            return null;
        }

        /// <summary>
        /// Returns true when a recording-statistics record belongs to this call, matching the agent
        /// extension and the external number in any of the four caller and callee layouts.
        /// </summary>
        private static bool FilterOutRecData(CallData callData, Statistics x)
        {
            var extension = callData.Extension;
            return (extension == x["CallerDn"] && callData.Number == x["CalleeNumber"]) // inbound external-to-inside call pattern
                   || (extension == x["CalleeNumber"] && callData.Number == x["CallerDn"]) // outbound inside-to-external call pattern
                   || (callData.Number == x["CallerNumber"] && extension == x["CalleeNumber"]) // inbound external-to-inside call pattern, but CallerDn is empty 
                   || (extension == x["CallerNumber"] && callData.Number == x["CalleeNumber"]); // inside-to-inside local call pattern
        }

        /// <summary>
        /// Queues an ended call for journaling; when the template supports transcription, the call
        /// may instead be held until its recording statistics are final, and true is returned in
        /// that case as well.
        /// </summary>
        private bool PostCallData(CallData callData)
        {
            var template = _crmProcessorFactory.Default?.Template;
            // Without transcription support, recording state does not matter and the call is
            // queued at once.
            if (template == null || !template.SupportsTranscription)
            {
                // No template, or the template doesn't support transcription
                return _callDataBufferBlock.Post(callData);
            }

            // Only records with the call's history id are considered; the disposer releases them
            // when the method exits.
            using var recStats = _phoneSystem.GetAllStatisticsRecords("S_RECORDINGDATA").GetDisposer(x => x["CallHistoryId"] == callData.CallHistoryId);
            // The lock keeps this decision and the recording-statistics handler in Root_Updated
            // from both acting on the same waiting call.
            lock (_waitingForRecording)
            {
                var recordingStat = recStats.FirstOrDefault(x => FilterOutRecData(callData, x));
                // No matching record yet means the recording has not been registered; the call
                // waits until Root_Updated sees a record for its history id.
                if (recordingStat == null)
                {
                    _logger.LogInformation("CRM: Waiting for recording processing. Statistics is not yet created");
                    _waitingForRecording.TryAdd(callData.CallHistoryId, callData);
                    return true;
                }

                // With transcription on, only the success and failed states release the call; any
                // other final state sends it without a recording id.
                if (RecordingProcessingEnabled)
                {
                    var state = recordingStat["state"];
                    if (state is "created" or "processing")
                    {
                        _logger.LogInformation("CRM: Waiting for recording processing. State is {State}", state);
                        _waitingForRecording.TryAdd(callData.CallHistoryId, callData);
                        return true;
                    }

                    if (state is "success" or "failed")
                    {
                        callData.RecordingId = int.TryParse(recordingStat["recording_id"], out var v) ? v : null;
                    }
                }
                else
                {
                    // With transcription off, any matching record provides the recording id
                    // immediately.
                    callData.RecordingId = int.TryParse(recordingStat["recording_id"], out var v) ? v : null;
                }

                // Removes an entry left by an earlier wait for the same history id.
                _waitingForRecording.Remove(callData.CallHistoryId);
            }

            // The statistics for this history id are passed to
            // CollectionTransactionsHelper.OMDelete once the call no longer depends on them.
            CollectionTransactionsHelper.OMDelete(recStats);
            _logger.LogInformation("CRM: Recording file has been processed. Sending call journaling record.");
            return _callDataBufferBlock.Post(callData);
        }

        /// <summary>
        /// Folds one connection change into the call's CallData: external-line legs create the
        /// record and start the lookup, and internal legs add agents, queue and answer time.
        /// </summary>
        private void ProcessActiveConnection(ActiveConnection ac)
        {
            // Only the Talking status counts as connected; every other status is treated as not
            // yet answered.
            var isConnected = ac.Status == ConnectionStatus.Talking;

            // External-line legs are the only ones that start a contact lookup and later end the
            // call in ProcessDeletedConnection.
            if (ac.DN is ExternalLine)
            {
                // This occurs when an extension calls an external party, or when an external party calls an extension
                var cancelSource = ProcessActiveConnectionForContactLookup(ac);

                // GetOrAdd creates the record on the first leg seen for the CallID;
                // ConcurrentDictionary may run the factory more than once under contention, but
                // only one result is stored.
                var callEvent = _callDataMap.GetOrAdd(ac.CallID, (int id) =>
                {
                    var contactName = ac["public_lookup_displayname_override"];
                    if (string.IsNullOrEmpty(contactName) && !ac.IsInbound)
                    {
                        contactName = ac["caller_name"]; // for outbound callerId is populated after the call is made
                    }

                    var rawData = ac["public_crm_contact"];
                    return new CallData
                    {
                        CallHistoryId = ac.HistoryIDOfTheCall,
                        CallType = GetCallType(!ac.IsInbound, isConnected),
                        StartDt = DateTime.UtcNow,
                        EstablishedDt = isConnected ? DateTime.UtcNow : DateTime.MinValue,
                        EndDt = DateTime.MinValue,
                        Number = ac.ExternalParty,
                        QueueExtension = string.Empty,
                        ContactName = contactName,
                        ContactRawData = GetCrmContactRawData(rawData),
                        Cancellation = cancelSource,
                    };
                });

                // Keeps the first lookup's cancellation source when the record was created by a
                // leg that had none.
                callEvent.Cancellation ??= cancelSource;

                // the next if is specifically for locally recorded calls
                if (ac.InternalParty is Extension)
                {
                    callEvent.AddExtension(ac.InternalParty.Number, ac.RecordingState == RecordingAction.Active && isConnected);
                }

                // EstablishedDt stays DateTime.MinValue until the first Talking update, which also
                // turns a missed or abandoned type into an answered one.
                if (isConnected && callEvent.EstablishedDt == DateTime.MinValue)
                {
                    callEvent.EstablishedDt = DateTime.UtcNow;
                    callEvent.CallType = GetCallType(!ac.IsInbound, isConnected);
                }

                // The contact name is refreshed on every update, because an override or an
                // outbound caller id can appear after the call starts.
                var contactName1 = ac["public_lookup_displayname_override"];
                if (string.IsNullOrEmpty(contactName1) && !ac.IsInbound)
                {
                    contactName1 = ac["caller_name"]; // for outbound callerId is populated after the call is made
                }

                if (!string.IsNullOrEmpty(contactName1))
                {
                    callEvent.ContactName = contactName1;
                }

                var crmRawData = ac["public_crm_contact"];
                // Raw CRM data is overwritten on every update, including with null when the
                // connection no longer carries it.
                callEvent.ContactRawData = GetCrmContactRawData(crmRawData);
            }
            else if (ac.InternalParty is ExternalLine)
            {
                // This occurs when an extension calls an external party, or when an external party calls an extension
                var callEvent = _callDataMap.GetOrAdd(ac.CallID, (int _) =>
                {
                    // Legs on an internal number facing an external line create the record without
                    // a contact lookup, with empty contact fields.
                    CallData callData = new()
                    {
                        CallHistoryId = ac.HistoryIDOfTheCall,
                        CallType = GetCallType(ac.IsInbound, isConnected),
                        StartDt = DateTime.UtcNow,
                        EstablishedDt = isConnected ? DateTime.UtcNow : DateTime.MinValue,
                        EndDt = DateTime.MinValue,
                        Number = ac.ExternalParty,
                        QueueExtension = string.Empty,
                        ContactName = string.Empty,
                        ContactRawData = string.Empty,
                    };
                    // The extension is added only when this leg created the record; later updates
                    // for the same call reach the Extension branch below.
                    if (ac.DN is Extension)
                    {
                        callData.AddExtension(ac.DN.Number, ac.RecordingState == RecordingAction.Active && isConnected);
                    }
                    return callData;
                });

                // Same first-answer rule as above: the time is stamped once, and the call type is
                // recomputed from this leg's direction.
                if (isConnected && callEvent.EstablishedDt == DateTime.MinValue)
                {
                    callEvent.EstablishedDt = DateTime.UtcNow;

                    // This takes priority
                    callEvent.CallType = GetCallType(ac.IsInbound, isConnected);
                }
            }

            // Agent legs add the extension, with a flag that is true only while recording is
            // active and the leg is talking, and set the queue from the party that routed the
            // call.
            if (ac.DN is Extension)
            {
                // Legs whose external party is "cm_barge_in" are not added, and legs of calls
                // without a record are ignored.
                if (ac.ExternalParty != "cm_barge_in" && _callDataMap.TryGetValue(ac.CallID, out var callEvent))
                {
                    callEvent.AddExtension(ac.DN.Number, ac.RecordingState == RecordingAction.Active && isConnected);
                    
                    // the Queue isn't represented by the Queue DN, but InternalParty or OriginatedBy instead
                    if (ac.InternalParty is Queue or RingGroup)
                        callEvent.QueueExtension = ac.InternalParty.Number;
                    else if (ac.OriginatedBy is Queue or RingGroup)
                        callEvent.QueueExtension = ac.OriginatedBy.Number;

                    // Marks which extension actually took the call; the first answered leg also
                    // stamps the answer time if no earlier leg did.
                    if (isConnected)
                    {
                        callEvent.SetConnectedToExtension(ac.DN.Number);
                        if (callEvent.EstablishedDt == DateTime.MinValue)
                        {
                            callEvent.EstablishedDt = DateTime.UtcNow;
                            callEvent.CallType = GetCallType(ac.IsInbound, isConnected);
                        }
                    }
                }
            }
            else if (ac.DN is Queue or RingGroup)
            {
                // this is the last leg of a Queue call that has ConnectionStatusEx.QueueEx set, we can safely update queue extension
                if (_callDataMap.TryGetValue(ac.CallID, out var callEvent))
                {
                    // A leg on the queue or ring group number itself overrides any queue taken
                    // from an agent leg.
                    callEvent.QueueExtension = ac.DN.Number;
                }
            }
            else if (ac.DN is ConferencePlaceExtension or FaxExtension or IVR or ParkExtension || (ac.DN is RoutePoint && ac.DN.Number != "ROUTER"))
            {
                // These destinations are added only when no extension is set yet, so they never
                // replace an agent already on the call.
                if (_callDataMap.TryGetValue(ac.CallID, out var callEvent) && string.IsNullOrEmpty(callEvent.Extension))
                {
                    callEvent.AddExtension(ac.DN.Number, ac.RecordingState == RecordingAction.Active && isConnected);
                }
            }
        }

        /// <summary>
        /// Removing the external-line leg ends the call; removing an internal leg only takes that
        /// number off the call.
        /// </summary>
        private void ProcessDeletedConnection(ActiveConnection ac)
        {
            if (ac.DN is ExternalLine)
            {
                // TryRemove makes sure a call is posted at most once even if deletes repeat.
                if (_callDataMap.TryRemove(ac.CallID, out var callEvent))
                {
                    callEvent.EndDt = DateTime.UtcNow;
                    callEvent.Cancellation?.Cancel();
                    // When a lookup state exists, the call has to be joined with the lookup result
                    // instead of being posted directly.
                    if (_contactLookupStateMap.TryGetValue(ac.CallID, out var state))
                    {
                        // A true result is treated as the lookup still pending: the call stays in
                        // the state, and ContactLookupCompleteHandler posts it when SetComplete
                        // returns it.
                        var hasCompleted = state.SetCallData(callEvent);
                        if (hasCompleted)
                        {
                            _logger.LogDebug("CRM: call ended but contact lookup is still in progress, waiting for result to report call...");
                            return;
                        }

                        _logger.LogDebug("CRM: call ended and contact lookup is complete, reporting call...");
                        _contactLookupStateMap.Remove(ac.CallID, out _);
                    }

                    // Calls with no lookup state, or whose lookup has already finished, are posted
                    // here.
                    if (!PostCallData(callEvent))
                    {
                        _logger.LogWarning("CRM: Discarded call journaling due to queue capacity or service stop");
                        return;
                    }
                }
            }
            else if (ac.DN is Extension or ConferencePlaceExtension or FaxExtension or IVR or ParkExtension or SpecialMenu || (ac.DN is RoutePoint && ac.DN.Number != "ROUTER"))
            {
                // Removes the number from the call's extension list; the call record itself stays
                // until the external-line leg ends.
                if (_callDataMap.TryGetValue(ac.CallID, out var callEvent))
                {
                    callEvent.RemoveExtension(ac.DN.Number);
                }
            }
        }

        /// <summary>
        /// Entry point for inserts and updates; any exception is logged so that it does not escape
        /// into the phone system's notification thread.
        /// </summary>
        void Root_Updated(object sender, NotificationEventArgs e)
        {
            try
            {
                if (e.ConfObject is Statistics stats && e.EntityName == "S_RECORDINGDATA")
                {
                    _logger.LogDebug("CRM: {RecData} update: state={State}, HistId={HistId}, RecId={RecId}",
                        "S_RECORDINGDATA", stats["state"], stats["CallHistoryId"], stats["recording_id"]);
                    // While transcription is enabled, intermediate states are ignored, and only
                    // the final success or failed update releases a waiting call.
                    if (RecordingProcessingEnabled)
                    {
                        // skip updates while processing, the final update will happen after success or failure
                        var state = stats["state"];
                        if (state is "processing" or "created")
                            return;
                    }
                    // Only the record name is captured; the record is re-read on a worker thread
                    // so that the handler returns quickly.
                    var token = stats.GetName();
                    Task.Run(() =>
                    {
                        try
                        {
                            // Processing continues only when the re-read record has a nonzero ID.
                            using var recStat = _phoneSystem.CreateStatistics("S_RECORDINGDATA", token);
                            if (recStat.ID != 0)
                            {
                                try
                                {
                                    var id = recStat["CallHistoryId"];
                                    lock (_waitingForRecording)
                                    {
                                        // Only calls already parked by PostCallData are handled;
                                        // records for other history ids are still deleted in the
                                        // finally block.
                                        if (_waitingForRecording.TryGetValue(id, out var eventData))
                                        {
                                            // A record in the "empty" state skips matching and
                                            // releases the call without a recording id.
                                            if (recStat["state"] != "empty")
                                            {
                                                // A record that does not match the call's agent and
                                                // number releases the call only if the call has no
                                                // recording; otherwise the call keeps waiting for
                                                // its own record.
                                                if (!FilterOutRecData(eventData, recStat))
                                                {
                                                    if (!eventData.HasRecording)
                                                    {
                                                        _waitingForRecording.Remove(id);
                                                        _logger.LogInformation("CRM: No recording detected. Sending call journaling record.");

                                                        _callDataBufferBlock.Post(eventData);
                                                    }
                                                    else
                                                    {
                                                        _logger.LogDebug("CRM: recording {HistId} is skipped", id);
                                                    }
                                                    return;
                                                }

                                                // A missing or non-numeric recording_id leaves
                                                // RecordingId as it was.
                                                string transId = recStat["recording_id"];
                                                if (!string.IsNullOrEmpty(transId) && int.TryParse(transId, out var parsedRecId))
                                                {
                                                    eventData.RecordingId = parsedRecId;
                                                }
                                                _logger.LogInformation("CRM: Recording Id = {Id}", eventData.RecordingId);
                                            }

                                            // The call leaves the wait list before it is queued,
                                            // and the Post result is not checked here.
                                            _waitingForRecording.Remove(id);
                                            _logger.LogInformation("CRM: Recording file has been processed. Sending call journaling record.");

                                            _callDataBufferBlock.Post(eventData);
                                        }
                                    }
                                }
                                finally
                                {
                                    // The record is deleted whether or not a waiting call used it,
                                    // including when the processing above throws.
                                    recStat.Delete();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Unknown error");
                        }
                    });
                }
                else if (e.ConfObject is ActiveConnection ac)
                {
                    // Process only the many events related to a call
                    if (ShouldProcess(ac))
                    {
                        // Only connections that pass the same checks as deletions are folded into
                        // call records.
                        ProcessActiveConnection(ac);
                    }
                }
                else if (e.ConfObject is Parameter pr)
                {
                    // Process changes to parameters that are relevant during call association
                    ProcessParameterChange(pr);
                }
                else if (e.ConfObject is ExternalLine elm)
                {
                    ProcessExternalLineChange(elm);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CRM: Call Processing Service error handling Root_Updated");
            }
        }

        /// <summary>
        /// Handles deletions: connection removal ends calls or legs, and a deleted transcription
        /// parameter returns to its default.
        /// </summary>
        void Root_Deleted(object sender, NotificationEventArgs e)
        {
            try
            {
                // Process only the many events related to a call
                if (e.ConfObject is ActiveConnection ac)
                {
                    if (ShouldProcess(ac))
                    {
                        ProcessDeletedConnection(ac);
                    }
                }
                else if (e.ConfObject is Parameter pr)
                {
                    // Deleting the engine parameter turns off the recording wait, the same as
                    // setting it to "None".
                    if (pr.Name == "VMAIL_TRANSCRIBE_ENGINE")
                    {
                        RecordingProcessingEnabled = false;
                    }
                    else if (pr.Name == "VMAIL_TRANSCRIBE_TIMEOUT")
                    {
                        _statTimeToLive = TimeSpan.FromMinutes(10);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ("CRM: Call Processing Service error handling Root_Deleted"));
            }
        }

        /// <summary>
        /// Only the stop token source is released here; the hosted service is expected to have been
        /// stopped first.
        /// </summary>
        public void Dispose()
        {
            _stopToken.Dispose();
        }
    }
}
