/*
 * Turns a finished call's records into one text line by filling a caret-delimited template, then
 * hands the line to a file or TCP writer chosen from phone-system parameters. The constructor
 * reads the settings once and subscribes UpdateConfig to parameter changes. CDRENABLE and
 * CDR_LOGGING_STYLE rerun ReadConfig, which may replace the writer; CDR_STRING re-splits the
 * template; writer-specific parameters go straight to the current writer. Each WriteCDR overload
 * opens the writer, asks its matching CollectData for a CDR_fields map, puts the values into the
 * split template, writes and closes. The writer reference is swapped under a lock on this
 * instance, and every write shares the split template and field map.
 */
using _BRIVOLIA.CallHistory;
using ExtensionUtils;
using LoggerNet;
using CallHistoryReceiver.Metadata;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SOLLAVEX.Configuration;

namespace CallHistoryReceiver
{
    class CDR_Recorder : IDisposable
    {
        readonly private IPhoneSystem _phsys;
        readonly private ApplicationConfiguration applicationConfiguration;
        /// <summary>
        /// Current output. Null means recording is off, and WriteCDR then logs a warning and writes
        /// nothing. It is replaced or cleared only inside lock(this).
        /// </summary>
        private ICDRWriter _writer;
        /// <summary>
        /// Style the current writer was built for, or 0 after Disable. ReadConfig rebuilds the
        /// writer only when the configured style differs from this value.
        /// </summary>
        private int _style;
        /// <summary>
        /// Template text last applied by UpdateFormat. It starts empty, and UpdateFormat always
        /// passes on a non-empty template, so the first call always parses.
        /// </summary>
        private string _format_param = "";
        /// <summary>
        /// Maps each template token, including any width suffix such as from-no_10, to the field
        /// name and fixed width it stands for. WriteCDR looks up every token here.
        /// </summary>
        readonly private Dictionary<string, FixedString> _fields = new Dictionary<string, FixedString>();
        /// <summary>
        /// The template split on '^': even indices hold literal text and odd indices hold field
        /// tokens. It stays null until UpdateFormat runs, and WriteCDR treats null as not
        /// configured.
        /// </summary>
        private string[] _splitted_format;
        /// <summary>
        /// When true, billed durations are rounded up to whole minutes before the rate is applied.
        /// It is set from BILLINGROUNDUP in the constructor and again on every change of that
        /// parameter.
        /// </summary>
        private bool _roundToMinutes;
        /// <summary>
        /// Used when CDR_STRING is null or empty. The trailing CRLF belongs to the template, so
        /// each record's line ending comes only from the template text.
        /// </summary>
        private readonly string _default_cdr_format = "Call ^historyid^,^callid^,^duration^,^time-start^,^time-answered^,^time-end^,^reason-terminated^,^from-no^,^to-no^,^from-dn^,^to-dn^,^dial-no^,^reason-changed^,^final-number^,^final-dn^,^bill-rate^,^bill-cost^,^bill-name^,^chain^,^missed-queue-calls^\r\n";
        /// <summary>
        /// Custom format for all time fields. DateTime.ToString uses the current culture here, so
        /// '/' and ':' become that culture's date and time separators.
        /// </summary>
        private readonly string _ts_format = "yyyy/MM/dd HH:mm:ss";

        /// <summary>
        /// True while a writer exists. It reads _writer under the same lock that ReadConfig,
        /// Disable and UpdateConfig use to replace it.
        /// </summary>
        public bool Enabled
        {
            get
            {
                lock (this)
                {
                    return _writer != null;
                }
            }
        }

        public CDR_Recorder(IPhoneSystem phsys, ApplicationConfiguration applicationConfiguration)
        {
            _phsys = phsys;
            this.applicationConfiguration = applicationConfiguration;
            // Only the value "1" turns rounding on; any other value, including null, leaves it
            // off. The handler is attached before ReadConfig builds the first writer and template.
            _roundToMinutes = phsys.GetParameterValue("BILLINGROUNDUP") == "1";
            _phsys.Updated += UpdateConfig;
            ReadConfig();
        }

        /// <summary>
        /// Maps the numeric CDR_LOGGING_STYLE to a writer: 1 and 2 both get a file writer, 3 an
        /// inbound TCP writer and 4 an outbound one. The writer is not yet configured here;
        /// ReadConfig calls its ReadConfig with the style afterwards.
        /// </summary>
        internal ICDRWriter Create(int style)
        {
            switch(style)
            {
                case 1:
                case 2:
                    return new FileCDRWriter(applicationConfiguration);
                case 3:
                    return new TcpInboundCDRWriter();
                case 4:
                    return new TcpOutboundCDRWriter();
            }
            // Any other style yields null. ReadConfig logs that as an error and returns, leaving
            // recording without a writer.
            return null;
        }

        /// <summary>
        /// Brings writer and template in line with the current parameters. A missing or "0"
        /// CDRENABLE disables recording and returns before the template is read. A non-numeric
        /// style disables recording but still updates the template, and a missing style keeps
        /// whatever writer exists.
        /// </summary>
        private void ReadConfig()
        {
            try
            {
                var prm = _phsys.GetParameterValue("CDRENABLE") ?? "0";
                if (prm == "0")
                {
                    Disable();
                    return;
                }
                prm = _phsys.GetParameterValue("CDR_LOGGING_STYLE");
                var newStyle = 0;
                if (prm != null)
                {
                    Log.Trace("[CDR] Logging style: {0}", prm);
                    if (Int32.TryParse(prm, out newStyle))
                    {
                        // Because of this comparison, an unchanged style keeps the open writer.
                        // Disable resets _style to 0, so re-enabling with the previous style still
                        // builds a new writer.
                        if (_style != newStyle)
                        {
                            Log.Info("[CDR] logging style has changed from {0} to {1} ", _style, newStyle);
                            lock (this)
                            {
                                _style = newStyle;
                                // The old writer is shut down before it is dropped. The whole swap
                                // runs inside the lock that Enabled, Disable and UpdateConfig also
                                // take.
                                _writer?.Shutdown();
                                _writer = null;
                                _writer = Create(newStyle);
                            }
                            // Checked after the lock is released. _style already holds the new
                            // value, so a later notification with this same style will not call
                            // Create again.
                            if (_writer == null)
                            {
                                Log.Error("Failed to create CDR output for style {0}", _style);
                                return;
                            }
                            // The new writer reads its own settings from the phone system,
                            // together with the style it was created for.
                            _writer.ReadConfig(_phsys, _style);
                        }
                    }
                    else
                        Disable();
                }
                // Reached on every path that did not return early, so the template is re-read even
                // when the writer was kept or the style could not be parsed.
                UpdateFormat(_phsys.GetParameterValue("CDR_STRING"));
            }
            catch (Exception ex)
            {
                // Catches failing parameter reads and failing writer setup. It also catches an
                // int.Parse failure on a bad width suffix in UpdateFormat; each of these leaves
                // recording disabled.
                Log.Error("[CDR] Failed to read CDR writer's config: {0}", ex.ToString());
                Disable();
            }
        }

        /// <summary>
        /// Shuts down and drops the writer under the lock, then resets _style to 0 so the next
        /// ReadConfig with any non-zero style creates a fresh writer.
        /// </summary>
        /// <summary>
        /// Ends the subscription made at construction and shuts the writer down (a listening
        /// socket is closed).
        /// </summary>
        public void Dispose()
        {
            _phsys.Updated -= UpdateConfig;
            Disable();
        }

        private void Disable()
        {
            Log.Info("[CDR] logging is turned off");
            lock (this)
            {
                _writer?.Shutdown();
                _writer = null;
            }
            _style = 0;
        }

        /// <summary>
        /// Reacts only to PARAMETER notifications. Enable and style changes rerun the whole
        /// ReadConfig, while path, file size and socket changes go to the current writer without
        /// rebuilding it. A template change re-splits the format, the rounding flag applies from
        /// the next collected call, and other names are ignored.
        /// </summary>
        private void UpdateConfig(object sender, NotificationEventArgs e)
        {
            if (e.EntityName == "PARAMETER")
            {
                var p = e.ConfObject as Parameter;
                switch (p.Name)
                {
                    case "CDRENABLE":
                        Log.Info(" [CDR] enabled: {0}", p.Value ?? "<null>");
                        ReadConfig();
                        break;
                    case "CDR_LOGGING_STYLE":
                        Log.Trace(" [CDR] Logging style: {0}", p.Value);
                        ReadConfig();
                        break;
                    case "CDR_LOGGING_FILESIZE":
                    case "CDR_LOGGING_PATH":
                    case "CDR_TCP_SOCKET":
                        lock (this)
                        {
                            // With no writer, the ?. skips the update; a writer created later
                            // reads these values itself in ReadConfig.
                            _writer?.UpdateConfigParam(p.Name, p.Value);
                        }
                        break;
                    case "CDR_STRING":
                        try
                        {
                            UpdateFormat(p.Value);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("[CDR] Failed to parse CDR_STRING: {0}", ex.ToString());
                            _format_param = "";
                            _splitted_format = null;
                        }
                        break;
                    case "BILLINGROUNDUP":
                        _roundToMinutes = p.Value == "1";
                        break;
                }
            }
        }

        /// <summary>
        /// Splits the template once per change, so WriteCDR only walks the cached pieces. A token
        /// may carry a fixed width as name_width: from-no_10 becomes field from-no, padded or cut
        /// to 10 characters. When a token has several underscores, only the first two parts are
        /// used.
        /// </summary>
        private void UpdateFormat(string prm)
        {
            // Check for config parameter CDR_STRING
            string cdrFormat = !string.IsNullOrEmpty(prm) ? prm : _default_cdr_format;
            // An identical template returns early, keeping the existing split and field map.
            if (_format_param == cdrFormat)
                return;
            _format_param = cdrFormat;
            _fields.Clear();
            // Example: Call ^callid^,^from-no_10^ followed by CRLF splits into "Call ", "callid",
            // ",", "from-no_10" and the CRLF, so the tokens sit at indices 1 and 3.
            _splitted_format = _format_param.Split('^');
            for (var i = 1; i < _splitted_format.Length; i += 2)
            {
                var key = _splitted_format[i];
                var parts = key.Split('_');
                // A token without '_' is written verbatim (Length 0). Otherwise the text after the
                // first '_' must parse as an integer, or int.Parse throws.
                if (parts.Length == 1)
                    _fields[key] = new FixedString { Name = key, Length = 0 };
                else
                    _fields[key] = new FixedString { Name = parts[0], Length = int.Parse(parts[1]) };
            }
        }


        /// <summary>
        /// Report cdr (joint call) into cdr input stream
        /// </summary>
        internal void WriteCDR(int callDBId, List<CDR> cdrList, List<CDR> missedCDRlist)
        {
            // Avoid empty chains
            if (cdrList.Count < 1)
            {
                Log.Warn("[CDR] no segments in call");
                return;
            }
            lock (this)
            {
            // Check if feature is disabled
            if (_writer == null || _splitted_format == null || _splitted_format.Length < 2)
            {
                Log.Warn("[CDR] output is disabled or not configured properly.");
                return;
            }
            // Open output
            if (!cdrList[0].StartedDateTime.HasValue)
            {
                // The writer is opened with the first record's start time, so a record without one
                // ends the write here, before anything is opened.
                Log.Error("[CDR] failed to open CDR output {0}", _writer.Name);
                return;
            }
            // Open receives the call's start time and id. If it fails, the method returns without
            // calling FlushAndClose; every later exit closes the writer.
            if (!_writer.Open(cdrList[0].StartedDateTime.Value, callDBId))
            {
                Log.Error("[CDR] failed to open CDR output {0}", _writer.Name);
                return;
            }
            // Open output and gather data
            var fields = CollectData(callDBId, cdrList, missedCDRlist);
            // CollectData returns null only when there are no records, which the first guard
            // already rejects. The writer is still closed here because it was opened.
            if (fields == null)
            {
                Log.Warn("[CDR] no data collected");
                _writer.FlushAndClose();
                return;
            }
            // Compose string to write
            try
            {
                var sb = new StringBuilder();
                // Walks the split template two entries at a time: the literal at i is appended,
                // then ++i moves to the token. An odd-length split therefore ends on a literal,
                // and an even-length one ends on a token.
                for (var i = 0; i < _splitted_format.Length; i++)
                {
                    sb.Append(_splitted_format[i]);
                    if (++i < _splitted_format.Length)
                    {
                        var key = _splitted_format[i];
                        var field = _fields[key];
                        // Width 0 copies the value as is, looked up under the full token. A fixed
                        // width looks the value up by the name without its suffix, pads null or
                        // short values with spaces and cuts long ones. With width 10, 12345 gains
                        // five trailing spaces and 123456789012 becomes 1234567890.
                        if (field.Length == 0)
                        {
                            sb.Append(fields[key]);
                        }
                        else
                        {
                            var str = fields[field.Name];
                            str = (str ?? "").PadRight(field.Length);
                            str = str.Substring(0, field.Length);
                            sb.Append(str);
                        }
                    }
                }
                // Write string in output 
                if (sb.Length > 0)
                    _writer.Write(sb.ToString());
            }
            catch(Exception e)
            {
                // An exception while composing or writing is only logged; the writer is still
                // flushed and closed below.
                Log.Error("[CDR] exception caught in WriteCDR: {0}", e.ToString());
            }
            // Flush and close
            _writer.FlushAndClose();
            }
        }


        /// <summary>
        /// Gather fields from collection the segments.
        /// </summary>
        /// <param name="cdrList">Collection of CDR segments</param>
        /// <returns>Dictionary with data fields</returns>
        private CDR_fields CollectData(int callDBId, List<CDR> cdrList, List<CDR> missedCDRlist)
        {
            // Avoid empty chains
            if (cdrList.Count + missedCDRlist.Count < 1)
            {
                // Returns null only for a call with neither kept nor missed records.
                return null;
            }
            // Initialize variables
            string chain = "Chain: ";
            // Holds the first billing code found. Once it is set, later records can no longer
            // change bill-code.
            string chain_bill_code = null;
            var fields = new CDR_fields();
            fields["historyid"] = callDBId.ToString();
            // first and last come from cdrList only, so missed queue records never become first,
            // last or the answered record.
            var first = cdrList[0];
            var last = cdrList[cdrList.Count - 1];
            // callid = first 
            fields["callid"] = first.CallHistoryId;
            fields["time-start"] = GetTime(first.StartedDateTime.Value);
            // Prefers SourceNumber and falls back to SourceCallerNumber when it is null or empty.
            fields["from-no"] = (first.SourceNumber ?? "") != "" ? first.SourceNumber : first.SourceCallerNumber;
            // dial-no takes the first non-empty value of DestDialing and TargetDialing. If both
            // are empty it takes DestDN even when empty, and an empty string when DestDN is null.
            if ((first.DestDialing ?? "") != "")
            {
                fields["dial-no"] = first.DestDialing;
                // The first record's dest billing code is taken here only when the call was dialed
                // and goes from a non-User source to a User destination. Otherwise the loop below
                // looks for a code.
                if (!String.IsNullOrEmpty(first.DestBillingCode) &&
                    first.SourceDNType != EndpointType.User
                    && first.DestDNType == EndpointType.User
                    )
                {
                    fields["bill-code"] = chain_bill_code = first.DestBillingCode;
                }
            }
            else if ((first.TargetDialing ?? "") != "")
                fields["dial-no"] = first.TargetDialing;
            else if (first.DestDN != null)
                fields["dial-no"] = first.DestDN;
            else
                fields["dial-no"] = "";
            fields["from-dn"] = first.SourceDN;
            fields["from-type"] = $"{first.SourceDNType}";
            fields["from-dispname"] = GetAsDisplayName(first.SourceDisplayName);
            // Ini state: no answered, no final
            CDR talking = null;
            // Find the answered segment: talking (do not count possible forwardings)
            if (first.DestIsGroup())
            {
                // first = answered or missed call to the group
                if (first.AnsweredDateTime != null)
                {
                    // find first non-missed
                    var participantSegment = cdrList.OrderBy(c => c.SegmentId)
                        .FirstOrDefault(c => c.SegmentId > first.SegmentId && c.AnsweredDateTime != null);
                    // For an answered group call, the answering record is the answered one with
                    // the lowest SegmentId above the first record's. If no later record was
                    // answered, the group record itself counts as answered.
                    if (participantSegment == null)
                    {
                        talking = first;
                    }
                    else
                    {
                        talking = participantSegment;
                    }
                }
                else
                {
                    // An unanswered group record is skipped, and the first later record with an
                    // answer time, in list order, is taken.
                    for (int i = 1; i < cdrList.Count; i++)
                    {
                        if (cdrList[i].AnsweredDateTime != null)
                        {
                            talking = cdrList[i];
                            break;
                        }
                    }
                }
            }
            else
            {
                // For any other destination, the answering record is the first record with an
                // answer time, starting with the first record itself.
                for (int i = 0; i < cdrList.Count; i++)
                {
                    if (cdrList[i].AnsweredDateTime != null)
                    {
                        talking = cdrList[i];
                        break;
                    }
                }
            }
            // chain
            string toChain;
            // The chain starts with the caller, trying SourceNumber, then SourceCallerNumber, then
            // SourceDN. Unlike from-no, an empty but non-null SourceNumber is used as is.
            chain += (first.SourceNumber ?? first.SourceCallerNumber ?? first.SourceDN) + ";";
            toChain = ((first.DestNumber ?? "") != "") ? first.DestNumber : (first.DestCallerNumber ?? "");
            toChain = toChain != "" ? toChain : first.DestDN;
            // For an Unknown destination type, the internal DN goes in front of the number unless
            // the two already match. Example: with DestNumber empty, DestCallerNumber 200 and
            // DestDN 300, toChain becomes Ext.300;200, and for caller 100 the chain reads Chain:
            // 100;Ext.300;200;.
            if (first.DestDNType == EndpointType.Unknown && toChain != "Ext." + first.DestDN)
                toChain = "Ext." + first.DestDN + ";" + toChain;
            // A non-empty service code name replaces the computed destination in the chain.
            chain += ((first.DestServiceCodeDnName ?? "") != "") ? first.DestServiceCodeDnName : toChain;
            chain += ";";
            // Call is never answered
            if (talking == null)
            {
                // Unanswered call: the result has no time-answered, duration or bill-cost, and the
                // chain holds only the caller and the first destination. The last record supplies
                // the end time and termination reason.
                fields["reason-terminated"] = last.ReportedTerminatedReason;
                fields["time-end"] = GetTime(last.TerminatedDateTime.Value);
                //
                fields["to-no"] = ((first.DestNumber ?? "") != "") ? first.DestNumber : first.DestCallerNumber;
                fields["to-dn"] = first.DestDN;
                fields["to-type"] = $"{first.DestDNType}";
                fields["to-dispname"] = GetAsDisplayName(((first.DestPhoneSystemDisplayName ?? "") != "") ?
                    first.DestPhoneSystemDisplayName : (((first.DestDisplayName ?? "") != "") ? first.DestDisplayName : first.DestDN));
                // last != first
                if (first != last)
                {
                    // Only when the call spans more than one record does reason-changed take the
                    // first record's termination reason and final-* describe the last record's
                    // destination.
                    fields["reason-changed"] = first.ReportedTerminatedReason;
                    //
                    fields["final-number"] = last.DestCallerNumber;
                    fields["final-dn"] = last.DestDN;
                    fields["final-type"] = $"{last.DestDNType}";
                    fields["final-dispname"] = GetAsDisplayName(((last.DestPhoneSystemDisplayName ?? "") != "") ?
                    last.DestPhoneSystemDisplayName : (((last.DestDisplayName ?? "") != "") ? last.DestDisplayName : last.DestDN));
                }
                fields["chain"] = chain;
                return fields;
            }
            // Call is answered
            if (missedCDRlist.Count > 0 && missedCDRlist.Any(l => l.SegmentId > first.SegmentId /*making sure missed queue calls inherit the data from origin call*/))
                fields["missed-queue-calls"] = string.Join(";", missedCDRlist.Select(x => x?.DestDN)) + ";";

            // Answered call. The missed-queue-calls field set just above needs at least one missed
            // record with a SegmentId above the first record's. It then lists the DestDN of every
            // missed record, each followed by ';', for example 201;202;.
            fields["reason-terminated"] = last.ReportedTerminatedReason;
            fields["time-answered"] = GetTime(talking.AnsweredDateTime.Value);
            fields["time-end"] = GetTime(last.TerminatedDateTime.Value);
            fields["to-no"] = ((talking.DestNumber ?? "") != "") ? talking.DestNumber : talking.DestCallerNumber;
            fields["to-dn"] = talking.DestDN;
            fields["to-type"] = $"{talking.DestDNType}";
            fields["to-dispname"] = GetAsDisplayName(((talking.DestPhoneSystemDisplayName ?? "") != "") ?
                talking.DestPhoneSystemDisplayName : (((talking.DestDisplayName ?? "") != "") ? talking.DestDisplayName : talking.DestDN));
            // When the answering record is not the last one, reason-changed gets the answering
            // record's termination reason and final-* gets a provisional party.
            if (talking != last)
            {
                fields["reason-changed"] = talking.ReportedTerminatedReason;
                // If the last record's destination is the first record's source or destination,
                // the last record's source side is reported instead of its destination.
                if (first.SourceDN == last.DestDN || first.DestDN == last.DestDN)
                {
                    fields["final-number"] = ((last.SourceNumber ?? "") != "") ? last.SourceNumber : last.SourceCallerNumber;
                    fields["final-dn"] = last.SourceDN;
                    fields["final-type"] = $"{last.SourceDNType}";
                    fields["final-dispname"] = GetAsDisplayName((last.SourcePhoneSystemDisplayName ?? "") != "" ? last.SourcePhoneSystemDisplayName : last.SourceDisplayName);
                }
                else
                {
                    fields["final-number"] = ((last.DestNumber ?? "") != "") ? last.DestNumber : last.DestCallerNumber;
                    fields["final-dn"] = last.DestDN;
                    fields["final-type"] = $"{last.DestDNType}";
                    fields["final-dispname"] = GetAsDisplayName(((last.DestPhoneSystemDisplayName ?? "") != "") ?
                        last.DestPhoneSystemDisplayName : (((last.DestDisplayName ?? "") != "") ? last.DestDisplayName : last.DestDN));
                }
            }
            // chain
            double billCost = 0;
            // Holds the record the next one is compared with. It is assigned on every iteration,
            // so after the loop it is the last record of cdrList, and the final-* values set below
            // replace those chosen above.
            CDR forwarded = null;
            foreach (var c in cdrList)
            {
                // A record extends the chain only when its destination number or caller number
                // differs from the previous record's. For a swapped record, it also extends the
                // chain when its source differs from the previous destination.
                if (c != first)
                {
                    // check if dest is changed
                    if (forwarded != null)
                    {
                        if ((c.DestCallerNumber ?? "") != (forwarded.DestCallerNumber ?? "")
                            || (c.DestNumber ?? "") != (forwarded.DestNumber ?? "")
                            || (c.IsSwapped && ((c.SourceCallerNumber ?? "") != (forwarded.DestCallerNumber ?? "")
                                                || (c.SourceNumber ?? "") != (forwarded.DestNumber ?? ""))
                            )
                        )
                        {
                            // A record with no reason id, or with a reason id of 11, adds nothing
                            // to the chain even when the destination changed.
                            if ((c.ReportedTerminatedReasonId.HasValue && (int)c.ReportedTerminatedReasonId.Value != 11))
                            {
                                // A swapped record names the new party on its source side, so the
                                // source fields are used.
                                if (c.IsSwapped)
                                {
                                    if (c.SourceDNType == EndpointType.Extension && (c.SourceDN ?? "") != "" && (c.SourceCallerNumber ?? "") != ""
                                        && c.SourceCallerNumber != "Ext." + c.SourceDN)
                                        toChain = "Ext." + c.SourceDN + ";" + c.SourceCallerNumber;
                                    else
                                        toChain = ((c.SourceNumber ?? "") != "") ? c.SourceNumber : (c.SourceCallerNumber ?? "");

                                    toChain = toChain != "" ? toChain : c.SourceDN;
                                }
                                else
                                {
                                    // An extension whose caller number is not already Ext.<DN> is
                                    // written with both: DestDN 105 with caller number 2105 gives
                                    // Ext.105;2105. Otherwise the number, then the caller number
                                    // and finally the DN are tried in that order.
                                    if (c.DestDNType == EndpointType.Extension && (c.DestDN ?? "") != "" && (c.DestCallerNumber ?? "") != ""
                                        && c.DestCallerNumber != "Ext." + c.DestDN)
                                        toChain = "Ext." + c.DestDN + ";" + c.DestCallerNumber;
                                    else
                                        toChain = ((c.DestNumber ?? "") != "") ? c.DestNumber : (c.DestCallerNumber ?? "");

                                    toChain = toChain != "" ? toChain : c.DestDN;
                                }
                                chain = chain + toChain + ";";
                            }
                        }
                    }
                    forwarded = c;
                }
                else
                {
                    forwarded = c;
                }
                // first billing code
                if (chain_bill_code == null)
                {
                    // Until a code is found, each record offers its dest billing code first and
                    // then its source billing code.
                    if (!String.IsNullOrEmpty(c.DestBillingCode))
                    {
                        fields["bill-code"] = chain_bill_code = c.DestBillingCode;
                    }
                    else if (!String.IsNullOrEmpty(c.SourceBillingCode))
                    {
                        fields["bill-code"] = chain_bill_code = c.SourceBillingCode;
                    }
                }
                // add up costs for this Participant
                // to avoid billing each transfer separatly
                if (c.DestBillingDuration == null && c.SourceBillingDuration == null)
                {
                    // A record without any billing duration adds no cost and leaves bill-rate and
                    // bill-name unchanged.
                    continue;
                }
                // Dest and source sides are billed independently, and both may add to the total.
                // bill-rate and bill-name end up holding the last side billed.
                if (c.DestBillingDuration != null)
                {
                    fields["bill-rate"] = c.DestBillingRate.Value.ToString(CultureInfo.InvariantCulture);
                    fields["bill-name"] = GetAsDisplayName(c.DestBillingRateName);
                    var dur = c.DestBillingDuration.Value;
                    if (_roundToMinutes)
                    {
                        // Rounds up by adding 0.999 minute before truncating: 61 seconds is 1.0167
                        // minutes and gives 2, while exactly 60 seconds gives 1. The minutes times
                        // the rate are made positive and rounded to cents, so 2 minutes at 0.05
                        // adds 0.10.
                        var rounded_min = (long)(dur.TotalMinutes + 0.999);
                        billCost += Math.Round(Math.Abs(rounded_min * (c.DestBillingRate.Value)), 2);
                    }
                    else
                    {
                        // Without rounding, the stored cost is used, rounded to two decimals.
                        billCost += Math.Round(c.DestBillingCost.Value, 2);
                    }
                }
                if (c.SourceBillingDuration != null)
                {
                    fields["bill-rate"] = c.SourceBillingRate.Value.ToString(CultureInfo.InvariantCulture);
                    fields["bill-name"] = GetAsDisplayName(c.SourceBillingRateName);
                    var dur = c.SourceBillingDuration.Value;
                    if (_roundToMinutes)
                    {
                        var rounded_min = (long)(dur.TotalMinutes + 0.999);
                        billCost += Math.Round(Math.Abs(rounded_min * (c.SourceBillingRate.Value)), 2);
                    }
                    else
                    {
                        billCost += Math.Round(c.SourceBillingCost.Value, 2);
                    }
                }
            }
            // Set costs
            if (billCost != 0)
            {
                // A total of exactly zero leaves bill-cost out of the fields.
                fields["bill-cost"] = billCost.ToString("F2", CultureInfo.InvariantCulture);
            }
            // Set final
            if (forwarded != null)
            {
                // The final party is the last record's destination. The number falls back to the
                // caller number, and the display name falls back to the DN.
                fields["final-number"] = ((forwarded.DestNumber ?? "") != "") ? forwarded.DestNumber : forwarded.DestCallerNumber;
                fields["final-dn"] = forwarded.DestDN;
                fields["final-type"] = $"{forwarded.DestDNType}";
                fields["final-dispname"] = GetAsDisplayName(((forwarded.DestPhoneSystemDisplayName ?? "") != "") ?
                    forwarded.DestPhoneSystemDisplayName : (((forwarded.DestDisplayName ?? "") != "") ? forwarded.DestDisplayName : forwarded.DestDN));
            }
            // Set duration
            var duration = last.TerminatedDateTime.Value - talking.AnsweredDateTime.Value;
            // Measured from the answering record's answer time to the last record's end. The hh
            // part holds only the hours component, so a 25-hour call shows 01:00:00 because days
            // are left out.
            fields["duration"] = duration.ToString("hh\\:mm\\:ss");
            fields["chain"] = chain;
            return fields;
        }

        /// <summary>
        /// Report cdr (joint call) into cdr input stream
        /// </summary>
        internal void WriteCDR(JoinedCall call, List<CallSegment> _segm_list)
        {
            // Same flow as the other overload, but the writer is opened with the first segment's
            // start time and the call's PrimaryKey. The list goes to CollectData, which removes
            // missed queue segments from it, so the caller's list changes.
            if (_segm_list == null || _segm_list.Count < 1)
            {
                Log.Warn("[CDR] no segments in call");
                return;
            }
            // Check if feature is disabled
            if (_writer == null || _splitted_format == null || _splitted_format.Length < 2)
            {
                Log.Warn("[CDR] output is disabled or not configured properly.");
                return;
            }
            // Open output
            if (!_writer.Open(_segm_list[0]._started_at, call.PrimaryKey))
            {
                Log.Error("[CDR] failed to open CDR output {0}", _writer.Name);
                return;
            }
            // Open output and gather data
            var fields = CollectData(call, _segm_list);
            // CollectData returns null only for a null or empty list, which the first guard
            // already rejects; the opened writer is still closed.
            if (fields == null)
            {
                Log.Warn("[CDR] no data collected");
                _writer.FlushAndClose();
                return;
            }
            // Compose string to write
            try
            {
                var sb = new StringBuilder();
                // Composes the line as the other overload does: literals at even indices, tokens
                // at odd ones, and fixed-width tokens padded and cut.
                for (var i = 0; i < _splitted_format.Length; i++)
                {
                    sb.Append(_splitted_format[i]);
                    if (++i < _splitted_format.Length)
                    {
                        var key = _splitted_format[i];
                        var field = _fields[key];
                        if (field.Length == 0)
                        {
                            sb.Append(fields[key]);
                        }
                        else
                        {
                            var str = fields[field.Name];
                            str = (str ?? "").PadRight(field.Length);
                            str = str.Substring(0, field.Length);
                            sb.Append(str);
                        }
                    }
                }
                // Write string in output 
                if (sb.Length > 0)
                    _writer.Write(sb.ToString());
            }
            catch(Exception e)
            {
                Log.Error("[CDR] exception caught in WriteCDR: {0}", e.ToString());
            }
            // Flush and close
            _writer.FlushAndClose();
        }

        /// <summary>
        /// Removes every comma so a name cannot add columns to the comma-separated default
        /// template; null stays null. Example: Sales, North becomes Sales North.
        /// </summary>
        private static string GetAsDisplayName(string dispname) => dispname?.Replace(",", null);
        /// <summary>
        /// Formats the value as given, with no time-zone conversion.
        /// </summary>
        private string GetTime(DateTime dt)
        {
            return dt.ToString(_ts_format);
        }
        /// <summary>
        /// Name is the field key without the width suffix. Length is the fixed width, and 0 means
        /// the value is written unpadded and uncut.
        /// </summary>
        private class FixedString
        {
            public string Name { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// Gather fields from collection the segments.
        /// </summary>
        /// <param name="segms">Collection of CallSegments</param>
        /// <returns>Dictionary with data fields</returns>
        private CDR_fields CollectData(JoinedCall call, List<CallSegment> segms)
        {
            // Avoid empty chains
            if (segms == null || segms.Count() < 1)
            {
                // Null or empty input gives null, which WriteCDR logs as no data.
                return null;
            }
            // Initialize variables
            string chain = "Chain: ";
            string chain_bill_code = null;
            var fields = new CDR_fields();
            // Missed queue segments are taken out first and then removed from segms, so first,
            // last and the answering segment come only from the rest. Null entries are not matched
            // and stay in the list.
            var missedQCalls = segms.Where(mqc => mqc == null ? false : mqc._act == CallSegment.Action.MissedQCalls).ToList();
            if (missedQCalls != null && missedQCalls.Count > 0)
            {
                //remove missed q calls from segments
                segms.RemoveAll(missedQCall => missedQCall == null ? false : missedQCall._act == CallSegment.Action.MissedQCalls);
            }
            fields["historyid"] = call.PrimaryKey.ToString();
            var first = segms[0];
            var last = segms[segms.Count - 1];
            // callid = first 
            fields["callid"] = first.SegmId;
            fields["time-start"] = GetTime(first._started_at);
            var ps = first._part_src;
            // from-no is the source's caller number, with no fallback to its DN.
            fields["from-no"] = ps._info.CallerNumber;
            // Only a Participant source supplies dial-no and the initial bill code; any other
            // source type leaves dial-no empty. The dialed string has its commas removed, as a
            // display name would.
            if (ps is Participant)
            {
                Participant p = ps as Participant;
                fields["dial-no"] = GetAsDisplayName(p.origin_dial);
                if (!String.IsNullOrEmpty(p.billing_code))
                {
                    fields["bill-code"] = chain_bill_code = p.billing_code;
                }
            }
            else
            {
                fields["dial-no"] = "";
            }
            fields["from-dn"] = ps._info.DN;
            fields["from-type"] = $"{ps._info.DNType}";
            fields["from-dispname"] = GetAsDisplayName(ps._info.DisplayName);
            // Ini state: no answered, no final
            CallSegment talking = null;
            // Find the answered segment: talking (do not count possible forwardings)
            for (var i = 1; i < segms.Count; i++)
                if (segms[i]._type == CallSegment.Type.Talking)
                {
                    // The search starts at index 1, so a Talking first segment never counts as the
                    // answer; the first later Talking segment does.
                    talking = segms[i];
                    break;
                }
            // Call is never answered
            if (talking == null)
            {
                // Termination reasons here are the segments' _act enum names.
                fields["reason-terminated"] = last._act.ToString();
                fields["time-end"] = GetTime(last._ended_at);
                //
                fields["to-no"] = first._part_dst._info.CallerNumber;
                fields["to-dn"] = first._part_dst._info.DN;
                fields["to-type"] = $"{first._part_dst._info.DNType}";
                fields["to-dispname"] = GetAsDisplayName(first._part_dst._info.DisplayName);
                // last != first
                if (first != last)
                {
                    fields["reason-changed"] = first._act.ToString();
                    //
                    fields["final-number"] = last._part_dst._info.CallerNumber;
                    fields["final-dn"] = last._part_dst._info.DN;
                    fields["final-type"] = $"{last._part_dst._info.DNType}";
                    fields["final-dispname"] = GetAsDisplayName(last._part_dst._info.DisplayName);
                }
                // This return comes before any chain is built, so an unanswered call gets no chain
                // field in this overload.
                return fields;
            }
            else
            {
                // Unlike the other overload, every removed missed queue segment is listed by its
                // destination DN, with no check of its position.
                if (missedQCalls.Count > 0)
                    fields["missed-queue-calls"] = string.Join(";", missedQCalls.Select(x => x?._part_dst?._info?.DN)) + ";";

                fields["reason-terminated"] = last._act.ToString();
                // The answer time is the Talking segment's start.
                fields["time-answered"] = GetTime(talking._started_at);
                fields["time-end"] = GetTime(last._ended_at);
                fields["to-no"] = talking._part_dst._info.CallerNumber;
                fields["to-dn"] = talking._part_dst._info.DN;
                fields["to-type"] = $"{talking._part_dst._info.DNType}";
                fields["to-dispname"] = GetAsDisplayName(talking._part_dst._info.DisplayName);
                if (talking != last)
                {
                    fields["reason-changed"] = talking._act.ToString();
                    // When the last segment's destination DN equals the first segment's source or
                    // destination DN, final-* describes the last segment's source instead.
                    if (first._part_src._info.DN == last._part_dst._info.DN ||
                        first._part_dst._info.DN == last._part_dst._info.DN)
                    {
                        fields["final-number"] = last._part_src._info.CallerNumber;
                        fields["final-dn"] = last._part_src._info.DN;
                        fields["final-type"] = $"{last._part_src._info.DNType}";
                        fields["final-dispname"] = GetAsDisplayName(last._part_src._info.DisplayName);
                    }
                    else
                    {
                        fields["final-number"] = last._part_dst._info.CallerNumber;
                        fields["final-dn"] = last._part_dst._info.DN;
                        fields["final-type"] = $"{last._part_dst._info.DNType}";
                        fields["final-dispname"] = GetAsDisplayName(last._part_dst._info.DisplayName);
                    }
                }
            }
            // chain
            double billCost = 0;
            // Holds participants already billed. Contains uses the participant's Equals, so a
            // party talking in several segments is charged once.
            List<Participant> billed = new List<Participant>();
            RoutingPoint forwarded = null;
            RPPair lastPair = new RPPair(first);
            // The chain always starts with the first segment's source and destination. Each
            // prefers the caller number and falls back to the DN only when the number is null.
            chain = chain + (first._part_src._info.CallerNumber ?? first._part_src._info.DN);
            chain += ";";
            chain = chain + (first._part_dst._info.CallerNumber ?? first._part_dst._info.DN);
            chain += ";";
            foreach (var c in segms)
            {
                // Only segments sharing the first segment's SegmId extend the chain; other
                // segments still count toward bill code and cost.
                if (c != first && c.SegmId == first.SegmId)
                {
                    // check if dest is changed
                    RPPair currentPair = new RPPair(c);
                    // A non-null Newcomer result is appended to the chain and remembered as the
                    // final party. lastPair moves on either way, so each segment is compared with
                    // the previous one of the same SegmId.
                    RoutingPoint newcomer = currentPair.Newcomer(lastPair);
                    if (newcomer != null)
                    {
                        forwarded = newcomer;
                        chain = chain + ((newcomer._info.CallerNumber ?? newcomer._info.DN));
                        chain += ";";
                    }
                    lastPair = currentPair;
                }
                if (chain_bill_code == null)
                {
                    // Only a Participant source can supply the bill code here, and the first
                    // non-empty code wins.
                    if (c._part_src is Participant)
                    {
                        Participant p = c._part_src as Participant;
                        if (!String.IsNullOrEmpty(p.billing_code))
                        {
                            fields["bill-code"] = chain_bill_code = p.billing_code;
                        }
                    }
                }
                // add up costs for this Participant
                // to avoid billing each transfer separatly
                if (c._type == CallSegment.Type.Talking && c._part_dst is Participant)
                {
                    var pc = c._part_dst as Participant;
                    // A participant is billed at most once, and only when it has billing data and
                    // an answer time. Its first qualifying Talking segment triggers the charge,
                    // and later ones are skipped.
                    if (!billed.Contains(pc) && pc._billing != null && pc._answered_at != null)
                    {
                        billed.Add(pc);
                        fields["bill-rate"] = pc._billing.Value.Rate.ToString(CultureInfo.InvariantCulture);
                        fields["bill-name"] = GetAsDisplayName(pc._billing.Value.Name);
                        // Both ends are truncated to whole seconds first. Example: answered at
                        // 10:00:05.900 and ended at 10:01:06.100 gives 10:01:06 minus 10:00:05,
                        // which is 61 seconds or about 1.0167 minutes.
                        var dur = RoundToSeconds(pc._end_at) - RoundToSeconds((DateTime)pc._answered_at);
                        double rounded_min = dur.TotalMinutes;
                        if (_roundToMinutes)
                        {
                            // With rounding, the example becomes 2 minutes; without it, the
                            // fractional minutes are kept. Each participant's cost is not rounded
                            // to cents before summing; only the final F2 formatting rounds.
                            rounded_min = (long)(rounded_min + 0.999);
                        }
                        // Example: 2 minutes at rate 0.10 adds 0.20, while an unrounded 1.0167
                        // minutes adds about 0.1017, shown as 0.10.
                        billCost += Math.Abs(rounded_min * (pc._billing.Value.Rate));
                    }
                }
            }
            // Set costs
            if (billCost != 0)
            {
                fields["bill-cost"] = billCost.ToString("F2", CultureInfo.InvariantCulture);
            }
            // Set final
            if (forwarded != null)
            {
                // forwarded is set only when a newcomer was found; otherwise the final-* values
                // chosen above stay.
                fields["final-number"] = forwarded._info.CallerNumber;
                fields["final-dn"] = forwarded._info.DN;
                fields["final-type"] = $"{forwarded._info.DNType}";
                fields["final-dispname"] = GetAsDisplayName(forwarded._info.DisplayName);
            }
            // Set duration
            var duration = (last._ended_at - talking._started_at);
            // Runs from the answering segment's start to the last segment's end. As in the other
            // overload, the hh format drops days.
            fields["duration"] = duration.ToString("hh\\:mm\\:ss");
            fields["chain"] = chain;
            return fields;
        }

        /// <summary>
        /// Truncates rather than rounds: 10:00:05.900 becomes 10:00:05. The result is built without
        /// a Kind argument, so its Kind is Unspecified, which does not affect the subtraction that
        /// uses it.
        /// </summary>
        private static DateTime RoundToSeconds(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }
    }
}
