/*
 * Writes the pieces of one call's history through PostgreSQL stored procedures, and every save
 * shares a single connection and transaction held by the saver. A caller must run BeginTransaction
 * first, because every save builds its command from the open connection. The saves are then
 * awaited one at a time, and CommitTransaction finishes the batch; DisposeAsync releases whatever
 * is still open. Each save binds the model's fields as typed input parameters, sending absent
 * values as SQL NULL and times as UTC, then prepares and runs a CALL. Most procedures hand back an
 * integer through a trailing INOUT argument, which the method returns; a caught exception is
 * logged and becomes -1, so callers learn of failures only from the result.
 */
using Npgsql;
using System;
using System.Data;
using System.Threading.Tasks;
using LoggerNet;
using Npgsql.Access;
using NpgsqlTypes;
using CallHistoryReceiver.Metadata;

namespace CallHistoryReceiver.Npgsql
{
    /// <summary>
    /// Holds one connection and at most one open transaction at a time, so an instance serves one
    /// sequence of saves. Npgsql connections run only one command at a time, so concurrent calls on
    /// the same instance are not supported.
    /// </summary>
    public class DBSaver : IDBSaver, IAsyncDisposable
    {
        /// <summary>
        /// Source of pooled connections; it is read only when BeginTransaction finds no connection
        /// yet, so normally once per instance.
        /// </summary>
        private NpgsqlDataSource ds;
        /// <summary>
        /// Opened lazily by the first BeginTransaction and kept across later transactions until
        /// DisposeAsync. While it is null, CreateCommand throws, so no save can run before a
        /// transaction has been started.
        /// </summary>
        private NpgsqlConnection _dbConnection;
        /// <summary>
        /// Current transaction, or null before the first BeginTransaction and after each commit.
        /// Commands created on _dbConnection run inside it because Npgsql enlists commands in the
        /// connection's active transaction without an explicit assignment.
        /// </summary>
        private NpgsqlTransaction _dbTransaction;
        /// <summary>
        /// Only stores the data source; no connection is opened and nothing can fail against the
        /// database until BeginTransaction.
        /// </summary>
        public DBSaver(NpgsqlDataSource dataSource)
        {
            ds = dataSource;
        }

        #region Transactions

        public async Task BeginTransaction()
        {
            // A transaction still open here was never committed, and disposing it rolls its work
            // back. So calling BeginTransaction twice without a commit silently discards the saves
            // made in the first one.
            if (_dbTransaction != null)
                await _dbTransaction.DisposeAsync();

            // Reuses the connection from an earlier transaction when there is one, so repeated
            // Begin and Commit cycles keep one pooled connection instead of opening a new one each
            // time.
            _dbConnection ??= await ds.OpenConnectionAsync();
            Log.Trace("[DBSaver] DB connection opened");

            // PostgreSQL allows only one transaction per connection, which is why any previous one
            // is disposed before this call.
            _dbTransaction = await _dbConnection.BeginTransactionAsync();
            Log.Trace("[DBSaver] DB transaction started");
        }

        /// <summary>
        /// Must follow BeginTransaction; with no open transaction it throws instead of doing
        /// nothing, so a second commit in a row surfaces as an exception to the caller.
        /// </summary>
        public async Task CommitTransaction()
        {
            if (_dbTransaction == null)
                throw new Exception("[DBSaver] DB Transaction is null");

            // Commits every save issued on this connection since BeginTransaction as one unit.
            await _dbTransaction.CommitAsync();
            await _dbTransaction.DisposeAsync();
            // Clearing the field lets the next BeginTransaction and DisposeAsync skip disposing it
            // again; the connection itself stays open for the next transaction.
            _dbTransaction = null;
            Log.Trace("[DBSaver] DB transaction committed");
        }

        #endregion

        #region Save CDR to DB

        /// <summary>
        /// Unlike the other saves, returns 0 on success rather than an id, and -1 when preparing or
        /// running the CALL throws. No output parameter exists here, so the caller gets no database
        /// id back for the CDR row.
        /// </summary>
        public async Task<int> SaveCDR(CallHistoryReceiver.Metadata.CDR cdr)
        {
            // The using block disposes the command on every path, including after a caught
            // exception.
            using (NpgsqlCommand saveCDRCmd = CreateCommand())
            {
                // Stays -1 unless ExecuteNonQueryAsync completes without throwing.
                int ires = -1;
                // Npgsql binds the colon placeholders by name, so the order of the AddWithValue
                // calls below need not follow the procedure's argument list, but each parameter
                // name must match a placeholder exactly.
                saveCDRCmd.CommandText = @"
                CALL public.sp_chr__save_cdr(
                    :call_id,
                    :event_dt,
                    :event_id,
                    :segment_id,
                    :source_party_id,
                    :source_caller_number,
                    :source_dn,
                    :source_dn_type,
                    :source_display_name,
                    :source_party_type,
                    :dest_party_id,
                    :dest_caller_number,
                    :dest_dn,
                    :dest_dn_type,
                    :dest_dialing,
                    :did_number,
                    :started_dt,
                    :answered_dt,
                    :terminated_dt,
                    :terminated_reason,
                    :terminated_reason_id,
                    :terminated_party_id,
                    :is_answered,
                    :ring_duration,
                    :talk_duration,
                    :queue_wait_duration,
                    :billing_code,
                    :billing_ratename,
                    :billing_rate,
                    :billing_cost,
                    :billing_duration,
                    :billing_group,
                    :recording_url,
                    :replaced_by_segment_id,
                    :fwd_reason,
                    :fwd_reason_id,
                    :replaced_party_id,
                    :replaced_by_party_id
                )";

                // Prepare parameters
                saveCDRCmd.Parameters.AddWithValue("call_id", NpgsqlDbType.Varchar, cdr.CallHistoryId.RemoveNulls()).Direction = ParameterDirection.Input;
                // Npgsql accepts only UTC values for timestamptz parameters, so every time is
                // passed through ToUniversalTime before binding; a missing time is sent as NULL.
                saveCDRCmd.Parameters.AddWithValue("event_dt", NpgsqlDbType.TimestampTz, cdr.EventDateTime.HasValue ? cdr.EventDateTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                // EventId is not optional here and is widened to long for the bigint argument.
                saveCDRCmd.Parameters.AddWithValue("event_id", NpgsqlDbType.Bigint, (long)cdr.EventId).Direction = ParameterDirection.Input;
                // Segment ids are optional bigints; a missing one reaches the procedure as NULL
                // rather than 0.
                saveCDRCmd.Parameters.AddWithValue("segment_id", NpgsqlDbType.Bigint, cdr.SegmentId.HasValue ? (long)cdr.SegmentId.Value : DBNull.Value).Direction = ParameterDirection.Input;
                // A null string becomes SQL NULL; only non-null strings are passed through
                // RemoveNulls.
                saveCDRCmd.Parameters.AddWithValue("source_party_id", NpgsqlDbType.Varchar, cdr.SourcePartyId == null? DBNull.Value : cdr.SourcePartyId.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("source_caller_number", NpgsqlDbType.Varchar, cdr.SourceCallerNumber == null ? DBNull.Value : cdr.SourceCallerNumber.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("source_dn", NpgsqlDbType.Varchar, cdr.SourceDN == null ? DBNull.Value : cdr.SourceDN.RemoveNulls()).Direction = ParameterDirection.Input;
                // Type and reason fields are cast to int for integer arguments; when HasValue is
                // false the procedure receives NULL.
                saveCDRCmd.Parameters.AddWithValue("source_dn_type", NpgsqlDbType.Integer, cdr.SourceDNType.HasValue ? (int)cdr.SourceDNType.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("source_display_name", NpgsqlDbType.Varchar, cdr.SourceDisplayName == null  ? DBNull.Value : cdr.SourceDisplayName.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("source_party_type", NpgsqlDbType.Integer, cdr.SourcePartyType.HasValue ? (int)cdr.SourcePartyType.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("dest_party_id", NpgsqlDbType.Varchar, cdr.DestPartyId == null ? DBNull.Value : cdr.DestPartyId.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("dest_caller_number", NpgsqlDbType.Varchar, cdr.DestCallerNumber == null ? DBNull.Value : cdr.DestCallerNumber.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("dest_dn", NpgsqlDbType.Varchar, cdr.DestDN == null ? DBNull.Value : cdr.DestDN.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("dest_dn_type", NpgsqlDbType.Integer, cdr.DestDNType.HasValue ? (int)cdr.DestDNType.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("dest_dialing", NpgsqlDbType.Varchar, cdr.DestDialing == null ? DBNull.Value : cdr.DestDialing.RemoveNulls()).Direction = ParameterDirection.Input;
                // The procedure's did_number argument is filled from the source side's DID number,
                // not the destination's.
                saveCDRCmd.Parameters.AddWithValue("did_number", NpgsqlDbType.Varchar, cdr.SourceDIDNumber == null ? DBNull.Value : cdr.SourceDIDNumber.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("started_dt", NpgsqlDbType.TimestampTz, cdr.StartedDateTime.HasValue ? cdr.StartedDateTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("answered_dt", NpgsqlDbType.TimestampTz, cdr.AnsweredDateTime.HasValue ? cdr.AnsweredDateTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("terminated_dt", NpgsqlDbType.TimestampTz, cdr.TerminatedDateTime.HasValue ? cdr.TerminatedDateTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("terminated_reason", NpgsqlDbType.Varchar, cdr.TerminatedReason == null ? DBNull.Value : cdr.TerminatedReason.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("terminated_reason_id", NpgsqlDbType.Integer, cdr.TerminatedReasonId.HasValue ? (int)cdr.TerminatedReasonId.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("terminated_party_id", NpgsqlDbType.Varchar, cdr.TerminatedPartyId == null ? DBNull.Value : cdr.TerminatedPartyId.RemoveNulls()).Direction = ParameterDirection.Input;
                // When present, the boolean is passed as it is, so false stays false; only a
                // missing value becomes NULL.
                saveCDRCmd.Parameters.AddWithValue("is_answered", NpgsqlDbType.Boolean, cdr.IsAnswered.HasValue ? cdr.IsAnswered : DBNull.Value).Direction = ParameterDirection.Input;
                // Durations bind as PostgreSQL interval values; a missing duration is NULL, never
                // a zero interval.
                saveCDRCmd.Parameters.AddWithValue("ring_duration", NpgsqlDbType.Interval, cdr.RingDuration.HasValue ? cdr.RingDuration : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("talk_duration", NpgsqlDbType.Interval, cdr.TalkDuration.HasValue ? cdr.TalkDuration : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("queue_wait_duration", NpgsqlDbType.Interval, cdr.QueueWaitDuration.HasValue ? cdr.QueueWaitDuration : DBNull.Value).Direction = ParameterDirection.Input;
                // The size argument caps how many characters Npgsql sends, so a billing code
                // longer than 20 characters is cut to its first 20 instead of making the call
                // fail.
                saveCDRCmd.Parameters.AddWithValue("billing_code", NpgsqlDbType.Varchar, 20, cdr.DestBillingCode == null ? DBNull.Value : cdr.DestBillingCode.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("billing_ratename", NpgsqlDbType.Varchar, 255, cdr.DestBillingRateName == null ? DBNull.Value : cdr.DestBillingRateName.RemoveNulls()).Direction = ParameterDirection.Input;
                // The rate is sent as its absolute value, so -0.15 becomes 0.15, while
                // billing_cost on the next line keeps its sign.
                saveCDRCmd.Parameters.AddWithValue("billing_rate", NpgsqlDbType.Numeric, cdr.DestBillingRate.HasValue ? Math.Abs(cdr.DestBillingRate.Value) : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("billing_cost", NpgsqlDbType.Numeric, cdr.DestBillingCost.HasValue ? cdr.DestBillingCost.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("billing_duration", NpgsqlDbType.Interval, cdr.DestBillingDuration.HasValue ? cdr.DestBillingDuration : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("billing_group", NpgsqlDbType.Varchar, 255, cdr.DestBillingGroup == null ? DBNull.Value : cdr.DestBillingGroup.RemoveNulls()).Direction = ParameterDirection.Input;
                // Recording URLs are capped at 511 characters by the same size rule.
                saveCDRCmd.Parameters.AddWithValue("recording_url", NpgsqlDbType.Varchar, 511, cdr.RecordingUrl == null ? DBNull.Value : cdr.RecordingUrl.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("replaced_by_segment_id", NpgsqlDbType.Bigint, cdr.ReplacedBySegmentId.HasValue ? (long)cdr.ReplacedBySegmentId.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("fwd_reason", NpgsqlDbType.Varchar, cdr.FwdReason == null ? DBNull.Value : cdr.FwdReason.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("fwd_reason_id", NpgsqlDbType.Integer, cdr.FwdReasonId.HasValue ? (int)cdr.FwdReasonId.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("replaced_party_id", NpgsqlDbType.Varchar, cdr.ReplacedPartyId == null ? DBNull.Value : cdr.ReplacedPartyId.RemoveNulls()).Direction = ParameterDirection.Input;
                saveCDRCmd.Parameters.AddWithValue("replaced_by_party_id", NpgsqlDbType.Varchar, cdr.ReplacedByPartyId == null ? DBNull.Value : cdr.ReplacedByPartyId.RemoveNulls()).Direction = ParameterDirection.Input;

                // Preparing and executing share one try, so a parameter error found while
                // preparing and a failure inside the procedure both end in the same -1.
                try
                {
                    // Preparing needs every parameter's type, which the explicit NpgsqlDbType on
                    // each AddWithValue supplies.
                    await saveCDRCmd.PrepareAsync();
                    await saveCDRCmd.ExecuteNonQueryAsync();
                    // Set only after the CALL returns; the affected-row count from
                    // ExecuteNonQueryAsync is ignored.
                    ires = 0;
                }
                catch (Exception e)
                {
                    // Only the message is logged; the stack trace and inner exception are dropped.
                    // After a failed statement PostgreSQL rejects further commands in the same
                    // transaction until it ends, so later saves in this transaction fail too.
                    Log.Error("[DBSaver] Exception caught in SaveCDR: {0}", e.Message);
                }
                // The return sits inside the using block, so the command is disposed after the
                // result is produced.
                return ires;
            }
        }

        #endregion

        #region Save Call to DB

        /// <summary>
        /// Saves the call header and returns the integer that the procedure writes into its call_id
        /// argument, or -1 on any exception.
        /// </summary>
        public async Task<int> SaveCall(CallHistoryReceiver.Metadata.Call call)
        {
            using (NpgsqlCommand saveCallCmd = CreateCommand())
            {
                saveCallCmd.CommandText = @"
                CALL public.sp_chr__save_call(
                    :call_history_id_prm,
                    :start_dt,
                    :end_dt,
                    :is_answered,
                    :ring_duration,
                    :talk_duration,
                    :q_wait_duration,
                    :call_id
                )";

                // The default covers both a CALL that throws and an output that cannot be read as
                // an int.
                int resultCallId = -1;

                // Prepare parameters
                saveCallCmd.Parameters.AddWithValue("call_history_id_prm", NpgsqlDbType.Varchar, 50, call.RootCallHistoryId == null ? (object)DBNull.Value : call.RootCallHistoryId).Direction = ParameterDirection.Input;
                saveCallCmd.Parameters.AddWithValue("start_dt", NpgsqlDbType.TimestampTz, call.StartedDateTime.HasValue ? call.StartedDateTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveCallCmd.Parameters.AddWithValue("end_dt", NpgsqlDbType.TimestampTz, call.EndedDateTime.HasValue ? call.EndedDateTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                // Unlike SaveCDR, a missing IsAnswered is sent as false, never NULL, so the
                // procedure cannot tell unknown from unanswered.
                saveCallCmd.Parameters.AddWithValue("is_answered", NpgsqlDbType.Boolean, call.IsAnswered.HasValue ? call.IsAnswered : false).Direction = ParameterDirection.Input;
                saveCallCmd.Parameters.AddWithValue("ring_duration", NpgsqlDbType.Interval, call.RingDuration.HasValue ? call.RingDuration : DBNull.Value).Direction = ParameterDirection.Input;
                saveCallCmd.Parameters.AddWithValue("talk_duration", NpgsqlDbType.Interval, call.TalkDuration.HasValue ? call.TalkDuration : DBNull.Value).Direction = ParameterDirection.Input;
                saveCallCmd.Parameters.AddWithValue("q_wait_duration", NpgsqlDbType.Interval, call.QueueWaitDuration.HasValue ? call.QueueWaitDuration : DBNull.Value).Direction = ParameterDirection.Input;

                // Declared InputOutput with a NULL input because a PostgreSQL procedure returns
                // results through INOUT arguments; after the CALL, Npgsql copies the returned
                // value into this parameter's Value.
                var callIdParam = saveCallCmd.Parameters.AddWithValue("call_id", NpgsqlDbType.Integer, DBNull.Value);
                callIdParam.Direction = ParameterDirection.InputOutput;

                try
                {
                    await saveCallCmd.PrepareAsync();
                    await saveCallCmd.ExecuteNonQueryAsync();
                    // A NULL output arrives as DBNull.Value, not null, so it passes this check and
                    // the cast throws; the catch then logs it and -1 is returned. A value of
                    // another numeric type also fails the unboxing cast.
                    if (callIdParam.Value != null)
                        resultCallId = (int)callIdParam.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[DBSaver] Exception caught in SaveCall: {0}", e.Message);
                }

                // The later procedures for participants, segments and per-user records take a
                // database call id in their call_id argument; this is the value the caller has for
                // it.
                return resultCallId;
            }
        }

        #endregion

        #region Save Participant Info

        /// <summary>
        /// Saves a party's identity apart from any one call, meaning its number, names, DID and CRM
        /// contact, and returns the id written into part_info_id, or -1.
        /// </summary>
        public async Task<int> SaveParticipantInfo(CallHistoryReceiver.Metadata.ParticipantInfo participantInfo)
        {
            using (NpgsqlCommand saveParticipantInfoCmd = CreateCommand())
            {
                saveParticipantInfoCmd.CommandText = @"
                CALL public.sp_chr__save_participant_info(
	                :dn_type,
	                :dn,
	                :caller_number,
	                :display_name,
	                :dn_class,
	                :firstlastname,
	                :did_number,
	                :crm_contact,
	                :part_info_id
                )";

                int resulPartInfoId = -1;

                // Prepare parameters
                saveParticipantInfoCmd.Parameters.AddWithValue("dn_type", NpgsqlDbType.Integer, participantInfo.DnType).Direction = ParameterDirection.Input;
                // These four strings are passed to RemoveNulls without a null check, unlike the
                // optional DID and CRM fields below, and each is capped at 255 characters.
                saveParticipantInfoCmd.Parameters.AddWithValue("dn", NpgsqlDbType.Varchar, 255, participantInfo.Dn.RemoveNulls()).Direction = ParameterDirection.Input;
                saveParticipantInfoCmd.Parameters.AddWithValue("caller_number", NpgsqlDbType.Varchar, 255, participantInfo.CallerNumber.RemoveNulls()).Direction = ParameterDirection.Input;
                saveParticipantInfoCmd.Parameters.AddWithValue("display_name", NpgsqlDbType.Varchar, 255, participantInfo.DisplayName.RemoveNulls()).Direction = ParameterDirection.Input;
                saveParticipantInfoCmd.Parameters.AddWithValue("dn_class", NpgsqlDbType.Integer, participantInfo.DnClass).Direction = ParameterDirection.Input;
                saveParticipantInfoCmd.Parameters.AddWithValue("firstlastname", NpgsqlDbType.Varchar, 255, participantInfo.FirstLastName.RemoveNulls()).Direction = ParameterDirection.Input;
                // A null and an empty DID number both become NULL, so an empty value never reaches
                // this argument; the CRM contact on the next line follows the same rule.
                saveParticipantInfoCmd.Parameters.AddWithValue("did_number", NpgsqlDbType.Varchar, 255, !string.IsNullOrEmpty(participantInfo.DIDNumber) ? participantInfo.DIDNumber.RemoveNulls() : DBNull.Value).Direction = ParameterDirection.Input;
                saveParticipantInfoCmd.Parameters.AddWithValue("crm_contact", NpgsqlDbType.Varchar, !string.IsNullOrEmpty(participantInfo.CRMContact) ? participantInfo.CRMContact.RemoveNulls() : DBNull.Value).Direction = ParameterDirection.Input;

                var partInfoIdParam = saveParticipantInfoCmd.Parameters.AddWithValue("part_info_id", NpgsqlDbType.Integer, DBNull.Value);
                partInfoIdParam.Direction = ParameterDirection.InputOutput;

                try
                {
                    await saveParticipantInfoCmd.PrepareAsync();
                    await saveParticipantInfoCmd.ExecuteNonQueryAsync();
                    if (partInfoIdParam.Value != null)
                        resulPartInfoId = (int)partInfoIdParam.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[DBSaver] Exception caught in SaveParticipantInfo: {0}", e.Message);
                }

                return resulPartInfoId;
            }
        }

        #endregion

        #region Save Participant

        /// <summary>
        /// Links a saved participant-info row to a saved call with a role and outcome. CallDBId and
        /// ParticipantInfoDBId must already hold database ids, so the matching call and
        /// participant-info saves have to run first in the same transaction.
        /// </summary>
        public async Task<int> SaveParticipant(CallHistoryReceiver.Metadata.Participant participant)
        {
            using (NpgsqlCommand saveParticipantCmd = CreateCommand())
            {
                saveParticipantCmd.CommandText = @"
                CALL public.sp_chr__save_participant(
		            :call_id,
		            :info_id,
		            :role,
                    :is_inbound,
		            :end_status,
		            :forward_reason,
		            :failure_reason,
		            :start_time,
		            :answer_time,
		            :end_time,
		            :billing_code,
		            :billing_ratename,
		            :billing_rate,
		            :billing_cost,
		            :billing_duration,
		            :recording_url,
		            :billing_group,
                    :part_id
                )";

                int resultPartId = -1;

                // Prepare parameters
                saveParticipantCmd.Parameters.AddWithValue("call_id", NpgsqlDbType.Integer, participant.CallDBId).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("info_id", NpgsqlDbType.Integer, participant.ParticipantInfoDBId).Direction = ParameterDirection.Input;
                // Role, direction, end status and reasons are plain values without null mapping,
                // so every one of them always reaches the procedure with a value.
                saveParticipantCmd.Parameters.AddWithValue("role", NpgsqlDbType.Integer, participant.Role).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("is_inbound", NpgsqlDbType.Boolean, participant.IsInbound).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("end_status", NpgsqlDbType.Integer, participant.EndStatus).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("forward_reason", NpgsqlDbType.Integer, participant.ForwardReason).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("failure_reason", NpgsqlDbType.Integer, participant.FailureReason).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("start_time", NpgsqlDbType.TimestampTz, participant.StartTime.HasValue ? participant.StartTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("answer_time", NpgsqlDbType.TimestampTz, participant.AnswerTime.HasValue ? participant.AnswerTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("end_time", NpgsqlDbType.TimestampTz, participant.EndTime.HasValue ? participant.EndTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("billing_code", NpgsqlDbType.Varchar, 20, participant.BillingCode == null ? DBNull.Value : participant.BillingCode.RemoveNulls()).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("billing_ratename", NpgsqlDbType.Varchar, 255, participant.BillingRateName == null ? DBNull.Value : participant.BillingRateName.RemoveNulls()).Direction = ParameterDirection.Input;
                // As in SaveCDR, only the rate is made non-negative; the cost keeps its sign.
                saveParticipantCmd.Parameters.AddWithValue("billing_rate", NpgsqlDbType.Numeric, participant.BillingRate.HasValue ? Math.Abs(participant.BillingRate.Value) : DBNull.Value).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("billing_cost", NpgsqlDbType.Numeric, participant.BillingCost.HasValue ? participant.BillingCost.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("billing_duration", NpgsqlDbType.Interval, participant.BillingDuration.HasValue ? participant.BillingDuration : DBNull.Value).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("recording_url", NpgsqlDbType.Varchar, 511, participant.RecordingUrl == null ? DBNull.Value : participant.RecordingUrl.RemoveNulls()).Direction = ParameterDirection.Input;
                saveParticipantCmd.Parameters.AddWithValue("billing_group", NpgsqlDbType.Varchar, 255, participant.BillingGroup == null ? DBNull.Value : participant.BillingGroup.RemoveNulls()).Direction = ParameterDirection.Input;

                // Despite the variable name, this parameter receives the part_id that the
                // procedure returns, which is a participant id, not a participant-info id.
                var partInfoIdParam = saveParticipantCmd.Parameters.AddWithValue("part_id", NpgsqlDbType.Integer, DBNull.Value);
                partInfoIdParam.Direction = ParameterDirection.InputOutput;

                try
                {
                    await saveParticipantCmd.PrepareAsync();
                    await saveParticipantCmd.ExecuteNonQueryAsync();
                    if (partInfoIdParam.Value != null)
                        resultPartId = (int)partInfoIdParam.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[DBSaver] Exception caught in SaveParticipant: {0}", e.Message);
                }

                return resultPartId;
            }
        }

        #endregion

        #region Save Segment

        /// <summary>
        /// Takes both the call and the segment because the text history id comes from the call
        /// while the call's database id comes from the segment.
        /// </summary>
        public async Task<int> SaveSegment(CallHistoryReceiver.Metadata.Call call, CallHistoryReceiver.Metadata.Segment segment)
        {
            using (NpgsqlCommand saveSegmentCmd = CreateCommand())
            {
                saveSegmentCmd.CommandText = @"
                CALL public.sp_chr__save_segment(
		            :call_id,
                    :call_history_id_prm,
		            :seq_order,
		            :seq_group,
		            :src_part_id,
		            :dst_part_id,
		            :start_time,
		            :end_time,
		            :type,
                    :action_id,
		            :action_party_id,
                    :segment_id
                )";

                int resultSegmentId = -1;

                // call_id is read from segment.CallDBId, not from the call argument, so the two
                // must agree.
                saveSegmentCmd.Parameters.AddWithValue("call_id", NpgsqlDbType.Integer, segment.CallDBId).Direction = ParameterDirection.Input;
                // Uses the call's CallHistoryId, whereas SaveCall binds RootCallHistoryId; a null
                // id is sent as NULL. The object cast gives both branches of the conditional one
                // type.
                saveSegmentCmd.Parameters.AddWithValue("call_history_id_prm", NpgsqlDbType.Varchar, 50, call.CallHistoryId == null ? (object)DBNull.Value : call.CallHistoryId).Direction = ParameterDirection.Input;
                // SeqOrder and SeqGroup are bound unchecked, so the segment order the procedure
                // sees is exactly what the caller set.
                saveSegmentCmd.Parameters.AddWithValue("seq_order", NpgsqlDbType.Integer, segment.SeqOrder).Direction = ParameterDirection.Input;
                saveSegmentCmd.Parameters.AddWithValue("seq_group", NpgsqlDbType.Integer, segment.SeqGroup).Direction = ParameterDirection.Input;
                // Source and destination must be participant ids already saved in this
                // transaction.
                saveSegmentCmd.Parameters.AddWithValue("src_part_id", NpgsqlDbType.Integer, segment.SourceParticipantDBId).Direction = ParameterDirection.Input;
                saveSegmentCmd.Parameters.AddWithValue("dst_part_id", NpgsqlDbType.Integer, segment.DestParticipantDBId).Direction = ParameterDirection.Input;
                saveSegmentCmd.Parameters.AddWithValue("start_time", NpgsqlDbType.TimestampTz, segment.StartTime.HasValue ? segment.StartTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveSegmentCmd.Parameters.AddWithValue("end_time", NpgsqlDbType.TimestampTz, segment.EndTime.HasValue ? segment.EndTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveSegmentCmd.Parameters.AddWithValue("type", NpgsqlDbType.Integer, segment.Type).Direction = ParameterDirection.Input;
                saveSegmentCmd.Parameters.AddWithValue("action_id", NpgsqlDbType.Integer, segment.ActionId).Direction = ParameterDirection.Input;
                // The acting participant is optional; when absent the procedure gets NULL rather
                // than 0.
                saveSegmentCmd.Parameters.AddWithValue("action_party_id", NpgsqlDbType.Integer, segment.ActionParticipantDBId.HasValue ? segment.ActionParticipantDBId.Value : DBNull.Value).Direction = ParameterDirection.Input;

                var segmentIdParam = saveSegmentCmd.Parameters.AddWithValue("segment_id", NpgsqlDbType.Integer, DBNull.Value);
                segmentIdParam.Direction = ParameterDirection.InputOutput;

                try
                {
                    await saveSegmentCmd.PrepareAsync();
                    await saveSegmentCmd.ExecuteNonQueryAsync();
                    if (segmentIdParam.Value != null)
                        resultSegmentId = (int)segmentIdParam.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[DBSaver] Exception caught in SaveSegment: {0}", e.Message);
                }

                return resultSegmentId;
            }
        }

        #endregion

        #region Save Recording

        /// <summary>
        /// Saves one recording against a saved participant and returns the id from recording_id, or
        /// -1.
        /// </summary>
        public async Task<int> SaveRecording(CallHistoryReceiver.Metadata.Recording rec)
        {
            using (NpgsqlCommand saveRecordingCmd = CreateCommand())
            {
                saveRecordingCmd.CommandText = @"
                CALL public.sp_chr__save_recording(
		            :participant_id,
		            :recording_url,
		            :start_time,
		            :end_time,
		            :call_type,
		            :recording_id
                )";

                int resultRecordingId = -1;

                // Prepare parameters
                saveRecordingCmd.Parameters.AddWithValue("participant_id", NpgsqlDbType.Integer, rec.SourceParticipantDBId).Direction = ParameterDirection.Input;
                // Url has no null check here, unlike the optional strings in other saves.
                saveRecordingCmd.Parameters.AddWithValue("recording_url", NpgsqlDbType.Varchar, rec.Url.RemoveNulls()).Direction = ParameterDirection.Input;
                // Start and end times are required here and always converted to UTC.
                saveRecordingCmd.Parameters.AddWithValue("start_time", NpgsqlDbType.TimestampTz, rec.StartTime.ToUniversalTime()).Direction = ParameterDirection.Input;
                saveRecordingCmd.Parameters.AddWithValue("end_time", NpgsqlDbType.TimestampTz, rec.EndTime.ToUniversalTime()).Direction = ParameterDirection.Input;
                saveRecordingCmd.Parameters.AddWithValue("call_type", NpgsqlDbType.Integer, rec.CallType).Direction = ParameterDirection.Input;

                var recordingIdParam = saveRecordingCmd.Parameters.AddWithValue("recording_id", NpgsqlDbType.Integer, DBNull.Value);
                recordingIdParam.Direction = ParameterDirection.InputOutput;

                try
                {
                    await saveRecordingCmd.PrepareAsync();
                    await saveRecordingCmd.ExecuteNonQueryAsync();
                    if (recordingIdParam.Value != null)
                        resultRecordingId = (int)recordingIdParam.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[DBSaver] Exception caught in SaveRecording: {0}", e.Message);
                }

                return resultRecordingId;
            }
        }

        #endregion

        #region Save Recording Participant

        /// <summary>
        /// Saves one party shown on a recording and returns the id from participant_id, or -1.
        /// </summary>
        public async Task<int> SaveRecordingParticipant(CallHistoryReceiver.Metadata.RecordingParticipant recordingParticipant)
        {
            // A local copy, so the override below leaves the caller's object unchanged.
            string displayName = recordingParticipant.DisplayName;
            // Conference parties always get the fixed name "Conference", whatever display name
            // they carried.
            if (recordingParticipant.DnType == (int)_BRIVOLIA.CallHistory.EndpointType.Conference)
            {
                displayName = "Conference";
            }

            using (NpgsqlCommand saveRecordingParticipantCmd = CreateCommand())
            {
                saveRecordingParticipantCmd.CommandText = @"
                CALL public.sp_chr__save_recording_participant(
		            :recording_id,
		            :dn_type,
		            :dn,
		            :caller_number,
		            :display_name,
		            :did_number,
                    :is_from,
                    :crm_contact,
                    :participant_id
                )";

                int resultParticipantId = -1;

                // Prepare parameters
                saveRecordingParticipantCmd.Parameters.AddWithValue("recording_id", NpgsqlDbType.Integer, recordingParticipant.RecordingDBId).Direction = ParameterDirection.Input;
                saveRecordingParticipantCmd.Parameters.AddWithValue("dn_type", NpgsqlDbType.Integer, recordingParticipant.DnType).Direction = ParameterDirection.Input;
                saveRecordingParticipantCmd.Parameters.AddWithValue("dn", NpgsqlDbType.Varchar, 255, recordingParticipant.Dn == null ? DBNull.Value : recordingParticipant.Dn.RemoveNulls()).Direction = ParameterDirection.Input;
                saveRecordingParticipantCmd.Parameters.AddWithValue("caller_number", NpgsqlDbType.Varchar, 255, recordingParticipant.CallerNumber == null ? DBNull.Value : recordingParticipant.CallerNumber.RemoveNulls()).Direction = ParameterDirection.Input;
                saveRecordingParticipantCmd.Parameters.AddWithValue("display_name", NpgsqlDbType.Varchar, 255, displayName == null ? DBNull.Value : displayName.RemoveNulls()).Direction = ParameterDirection.Input;
                saveRecordingParticipantCmd.Parameters.AddWithValue("did_number", NpgsqlDbType.Varchar, 255, recordingParticipant.DIDNumber == null ? DBNull.Value : recordingParticipant.DIDNumber.RemoveNulls()).Direction = ParameterDirection.Input;
                // IsFrom is bound as a plain boolean with no null mapping.
                saveRecordingParticipantCmd.Parameters.AddWithValue("is_from", NpgsqlDbType.Boolean, recordingParticipant.IsFrom).Direction = ParameterDirection.Input;
                saveRecordingParticipantCmd.Parameters.AddWithValue("crm_contact", NpgsqlDbType.Varchar, recordingParticipant.CRMContact == null ? DBNull.Value : recordingParticipant.CRMContact.RemoveNulls()).Direction = ParameterDirection.Input;

                var participantIdParam = saveRecordingParticipantCmd.Parameters.AddWithValue("participant_id", NpgsqlDbType.Integer, DBNull.Value);
                participantIdParam.Direction = ParameterDirection.InputOutput;

                try
                {
                    await saveRecordingParticipantCmd.PrepareAsync();
                    await saveRecordingParticipantCmd.ExecuteNonQueryAsync();
                    if (participantIdParam.Value != null)
                        resultParticipantId = (int)participantIdParam.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[DBSaver] Exception caught in SaveRecordingParticipant: {0}", e.Message);
                }

                return resultParticipantId;
            }
        }

        #endregion

        /// <summary>
        /// Every save creates its command here before entering its try block, so a save made before
        /// BeginTransaction throws this exception to the caller instead of returning -1.
        /// </summary>
        private NpgsqlCommand CreateCommand()
        {
            if (_dbConnection == null)
                throw new Exception("[DBSaver] DB Connection is null");

            // Commands share the one connection, so each save must be awaited before the next one
            // starts.
            return _dbConnection.CreateCommand();
        }

        #region Save MyPhone Call History Record

        /// <summary>
        /// Saves one per-user call history entry and returns the id from myphone_id, or -1.
        /// </summary>
        public async Task<int> SaveMyPhoneCallHistoryRecord(CallHistoryReceiver.Metadata.MyPhoneCallHistoryRecord myPhoneRec)
        {
            using (NpgsqlCommand saveMyPhoneRecCmd = CreateCommand())
            {
                saveMyPhoneRecCmd.CommandText = @"
                CALL public.sp_chr__save_myphone_callhistory_record(
		            :call_id,
		            :calltype,
		            :dnowner,
		            :party_dn,
		            :party_dntype,
		            :party_name,
		            :party_callerid,
		            :via_role,
		            :via_dn,
		            :via_dntype,
		            :via_dnname,
		            :via_callerid,
		            :start_time,
		            :established_time,
		            :end_time,
		            :end_status,
		            :end_status_hint,
		            :divert_dn,
		            :divert_dntype,
		            :divert_dnname,
		            :divert_callerid,
		            :dialed_number,
		            :party_crm_contact,
                    :myphone_id
                )";

                int resultMyPhoneId = -1;

                // Prepare parameters
                saveMyPhoneRecCmd.Parameters.AddWithValue("call_id", NpgsqlDbType.Integer, myPhoneRec.CallDBId).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("calltype", NpgsqlDbType.Integer, myPhoneRec.CallType).Direction = ParameterDirection.Input;
                // Unlike the other saves, null strings here become empty strings rather than NULL,
                // so a missing owner, party or via value still sends a non-null argument.
                saveMyPhoneRecCmd.Parameters.AddWithValue("dnowner", NpgsqlDbType.Varchar, 255, (myPhoneRec.DnOwner ?? "").RemoveNulls()).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("party_dn", NpgsqlDbType.Varchar, 255, (myPhoneRec.PartyDn ?? "").RemoveNulls()).Direction = ParameterDirection.Input;
                // PartyDnType is required and cast to int.
                saveMyPhoneRecCmd.Parameters.AddWithValue("party_dntype", NpgsqlDbType.Integer, (int)myPhoneRec.PartyDnType).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("party_name", NpgsqlDbType.Varchar, 255, (myPhoneRec.PartyName ?? "").RemoveNulls()).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("party_callerid", NpgsqlDbType.Varchar, 255, (myPhoneRec.PartyCallerId ?? "").RemoveNulls()).Direction = ParameterDirection.Input;
                // ViaRole and ViaDNType become NULL when absent, even though ViaDN and ViaDNName
                // fall back to empty strings, so the via fields mix the two conventions.
                saveMyPhoneRecCmd.Parameters.AddWithValue("via_role", NpgsqlDbType.Integer, myPhoneRec.ViaRole.HasValue ? myPhoneRec.ViaRole.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("via_dn", NpgsqlDbType.Varchar, 255, (myPhoneRec.ViaDN ?? "").RemoveNulls()).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("via_dntype", NpgsqlDbType.Integer, myPhoneRec.ViaDNType.HasValue ? (int)myPhoneRec.ViaDNType.Value : DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("via_dnname", NpgsqlDbType.Varchar, 255, (myPhoneRec.ViaDNName ?? "").RemoveNulls()).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("via_callerid", NpgsqlDbType.Varchar, 255, (myPhoneRec.ViaCallerId ?? "").RemoveNulls()).Direction = ParameterDirection.Input;
                // Times follow the usual rule: converted to UTC when present, NULL when missing.
                saveMyPhoneRecCmd.Parameters.AddWithValue("start_time", NpgsqlDbType.TimestampTz, myPhoneRec.StartTime.HasValue ? myPhoneRec.StartTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("established_time", NpgsqlDbType.TimestampTz, myPhoneRec.EstablishedTime.HasValue ? myPhoneRec.EstablishedTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("end_time", NpgsqlDbType.TimestampTz, myPhoneRec.EndTime.HasValue ? myPhoneRec.EndTime.Value.ToUniversalTime() : DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("end_status", NpgsqlDbType.Integer, myPhoneRec.EndStatus).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("end_status_hint", NpgsqlDbType.Integer, myPhoneRec.EndStatusHint).Direction = ParameterDirection.Input;
                // The divert fields and dialed_number are always sent as NULL; nothing from the
                // record fills them.
                saveMyPhoneRecCmd.Parameters.AddWithValue("divert_dn", NpgsqlDbType.Varchar, 255, DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("divert_dntype", NpgsqlDbType.Integer, DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("divert_dnname", NpgsqlDbType.Varchar, 255, DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("divert_callerid", NpgsqlDbType.Varchar, 255, DBNull.Value).Direction = ParameterDirection.Input;
                saveMyPhoneRecCmd.Parameters.AddWithValue("dialed_number", NpgsqlDbType.Varchar, 255, DBNull.Value).Direction = ParameterDirection.Input;
                // The CRM contact is the one string here that maps null to NULL instead of an
                // empty string.
                saveMyPhoneRecCmd.Parameters.AddWithValue("party_crm_contact", NpgsqlDbType.Varchar, myPhoneRec.PartyCRMContact == null ? DBNull.Value : myPhoneRec.PartyCRMContact.RemoveNulls()).Direction = ParameterDirection.Input;

                var myPhoneIdParam = saveMyPhoneRecCmd.Parameters.AddWithValue("myphone_id", NpgsqlDbType.Integer, DBNull.Value);
                myPhoneIdParam.Direction = ParameterDirection.InputOutput;

                try
                {
                    await saveMyPhoneRecCmd.PrepareAsync();
                    await saveMyPhoneRecCmd.ExecuteNonQueryAsync();
                    if (myPhoneIdParam.Value != null)
                        resultMyPhoneId = (int)myPhoneIdParam.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[DBSaver] Exception caught in SaveMyPhoneCallHistoryRecord: {0}", e.Message);
                }

                return resultMyPhoneId;
            }
        }

        #endregion

        /// <summary>
        /// Disposes the transaction first, which rolls back anything not committed, then the
        /// connection, which returns it to the data source's pool. The fields keep their references
        /// afterward.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_dbTransaction != null)
                await _dbTransaction.DisposeAsync();

            if (_dbConnection != null)
                await _dbConnection.DisposeAsync();
        }
    }
}
