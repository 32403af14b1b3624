/*
 * Rings one agent for one waiting queue call and reports how that attempt ends. StartCall adds the
 * attempt to the shared call list, subscribes to the PollingOmCall's ringing, established and
 * terminated events, and then dials. Each event is passed back to the owning PollRequest as rang,
 * connected, failed, cancelled or transferred. A cancel that arrives before it can be sent is
 * stored under a lock on the request and is sent as a reject on the next ringing or answer event.
 * Outcomes are written through the database writer as PollCallRecords, and the agent's reservation
 * is always released when the attempt terminates.
 */
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager
{

public class PollingCall
{
	/// <summary>
	/// Set only by StartCall. IsCanceled and Cancel lock on it, so neither may be called before
	/// StartCall.
	/// </summary>
	private PollRequest                       _preq;
	/// <summary>
	/// Non-null once the attempt has terminated. Cancel uses it to refuse cancelling an attempt
	/// that has already ended.
	/// </summary>
	private QmInterfaces.Failure              _term_reason;
	private QmInterfaces.Failure              _cancel_req;
	private bool                              _cancelled;
	/// <summary>
	/// Set to true before Reject runs. If the termination that Reject can start arrives before
	/// Reject returns, it is still treated as a cancel. It becomes false again if Reject refuses.
	/// </summary>
	private bool                              _cancel_sent;

	public QAgent        QAgent   { get; private set; }
	public PollingOmCall PCall    { get; private set; }
	public string        PCallUID { get; }
	public string        QueueNumber { get; }
	public string        QCallId     { get; }
    public string        AnsweredBy  { get; private set; }

	public bool IsCanceled { get { lock (_preq) return _cancelled;  } }

	/// <summary>
	/// Stays 0 until the first ringing event supplies the PBX call id. Opting out of recording
	/// needs this id.
	/// </summary>
	private uint            _pbx_cid;
	private enum CRecState { RecordDefault, RecordDisabled, WaitingToDisable, RecordStart, WaitingToStart }
	private CRecState       _rec_state;
	private PollCallRecord  _record = new PollCallRecord();

	private readonly PollingCallList                callList;
	private readonly ILogger<PollingCall>           logger;
	private readonly IDbWriter						dbWriter;
	private readonly IQCfgMgr						cfgMgr;
	private readonly QCall                          _qcall;


	/// <summary>
	/// Throws ArgumentException if the agent's queue id does not resolve to a queue, so the attempt
	/// is never built without a queue number.
	/// </summary>
	internal PollingCall(PollingCallList callList, ILogger<PollingCall> logger, IGlobals globals, IDbWriter dbWriter, IQCfgMgr cfgMgr, QCall qc, QAgent qa, PollingOmCall pcall)
	{
		this.callList  = callList;
		this.logger    = logger;
		this.dbWriter  = dbWriter;
		this.cfgMgr    = cfgMgr;

		var q = globals.Queue(qa.QueueId);
		if (q == null)
			throw new ArgumentException($"CallsQ({qa.QueueId}) doesn't exist");

		_qcall      = qc;
		QueueNumber = q.Number;

		QAgent            = qa;
		PCall             = pcall;
		PCallUID          = pcall.CallGUID;
		_record.agent_dn  = QAgent.ANumber;
		QCallId = qc.InCallGUID;
    }

	public override string ToString() => $"{PCallUID} (->{QAgent})";


	/// <summary>
	/// The attempt is registered in the list before dialing so that events raised during Dial can
	/// already be found by PCallUID. Disabling recording wins over requiring it when both flags are
	/// set. If Dial fails, a 500 termination is generated here, so the request is still told the
	/// attempt failed, a record is written and the agent is unreserved.
	/// </summary>
	internal bool StartCall(PollRequest pollRequest)
	{
		_preq = pollRequest;

		callList.CreatedPCall(this);

		PCall.From           = _preq.From;
		_record.timeStart    = DateTime.Now;
		_record.dialed_number = QAgent.DialingNumber;
		_record.qcall_chid   = _preq.QCallHistoryId;

		QAgent.Stats.IncCounter(ACounters.TotalTimesDialed);

		// The dialed device is reported on behalf of the agent only when its number differs from
		// the agent's own number (for example, a forwarded number).
		var on_behalf = QAgent.DialingNumber != QAgent.ANumber ? QAgent.ANumber : null;

		if (_preq.IsRecordingDisabled)
			_rec_state = CRecState.RecordDisabled;
		else if (_preq.IsRecordingRequired)
			_rec_state = CRecState.WaitingToStart;

		// dialing:
		PCall.OnRinging     += PCall_OnRinging;
		PCall.OnEstablished += PCall_OnEstablished;
		PCall.OnTerminated  += PCall_OnTerminated;
		var rc = PCall.Dial(QAgent.DialingNumber, on_behalf);

		LogMessages.PollMakeCall(logger, _preq.From, QAgent, PCallUID, rc ? "OK" : "Failed");

		if (!rc)
		{
			PCall_OnTerminated(PCall, new QmInterfaces.Failure(500, "Call failed"));
		}
		else
		{
			logger.LogTrace("Update Agent's '{Data}' QueueCallUID = '{Value}'", QAgent, QCallId);
		}

		return rc;
	}

	/// <summary>
	/// This does nothing if the attempt was already cancelled or has already terminated. The flag
	/// is set inside the lock, and the reject is sent outside it.
	/// </summary>
	internal void Cancel(int reason_code, string reason_text)
	{
		logger.LogTrace("PCall cancel requested: {Code} {Reason}", reason_code, reason_text);

		lock (_preq)
		{
			if (_cancelled)
				return;
			if (_term_reason != null)
				return; // already too late

			_cancelled  = true;
			_cancel_req = new QmInterfaces.Failure(reason_code, reason_text);
		}

		_cancel_sent = true;
		_cancel_sent = PCall.Reject(reason_code, reason_text);

		if (_cancel_sent)
			LogMessages.PollDropCall(logger, QueueNumber, QAgent.DialingNumber, PCallUID, _cancel_req.code, _cancel_req.text);
	}

	/// <summary>
	/// If no PBX call id is known yet, only WaitingToDisable is recorded. Once the id is known, the
	/// opt-out command is sent right away.
	/// </summary>
	internal void DisableCallRecording()
	{
		if (_rec_state == CRecState.RecordDisabled)
			return;

		if (_pbx_cid == 0)
		{
			_rec_state = CRecState.WaitingToDisable;
			return;
		}

		var args = new Dictionary<string, string> {{"cid", _pbx_cid.ToString()}};
		cfgMgr.InvokePBXCommand("callrec-opt-out", args);
		_rec_state = CRecState.RecordDisabled;
	}

	/// <summary>
	/// Applies only from the default state, so an earlier disable or start is never overridden.
	/// </summary>
	internal void RequestedCallRecording()
	{
		if (_rec_state != CRecState.RecordDefault)
			return;
		_rec_state = CRecState.WaitingToStart;
	}

	internal void StartRecording(uint callid)
	{
		// Moving to RecordStart makes later calls with the same state do nothing, so callrec-start
		// is sent at most once.
		if (_rec_state == CRecState.WaitingToStart)
		{
			logger.LogTrace("Starting recording for agent {Number}. Callid = {Value}", QAgent.ANumber, callid);
			_rec_state = CRecState.RecordStart;
			var args = new Dictionary<string, string> 
            { 
				["cid"]         = callid.ToString(),
				["dn"]          = QAgent.ANumber,
				["requestedby"] = QueueNumber, // might be DID!
				["action"]      = "0",
				["folder"]      = QAgent.ANumber
			};

			cfgMgr.InvokePBXCommand("callrec-start", args);
		}
	}

	private void OnPCallRinging()
	{
		LogMessages.AgentPhoneStatus(logger, QAgent.Name, "ringing");

		// if call is already cancelled reject this connection
		if (!IsCanceled)
		{
			_preq.OnPCallRinging(this);
		}
		else 
		if (!_cancel_sent)
		{
			if (_cancel_req == null)
				_cancel_req = _term_reason ?? new QmInterfaces.Failure(0, "Unknown");

			_cancel_sent = true;
			_cancel_sent = PCall.Reject(_cancel_req.code, _cancel_req.text);
			if (_cancel_sent)
				LogMessages.PollDropCall(logger, QueueNumber, QAgent.DialingNumber, PCallUID, _cancel_req.code, _cancel_req.text);
		}
	}

	/// <summary>
	/// Chooses the outcome: a sent cancel is reported as cancelled; code 400 or higher is failed;
	/// 202 is a transfer after answer; anything else is a plain termination. Only the cancelled and
	/// failed paths write a record here, because the answered path already wrote one. The finally
	/// block still unreserves the agent on the early returns. For example, a Reject(486) followed
	/// by termination reports cancelled with 486 rather than failed.
	/// </summary>
	private void OnPCallTerminated()
	{
		callList.TerminatedPCall(PCallUID);
		logger.LogTrace("Removed Agent {Agent}", QAgent);

		try
		{
			if (_cancel_sent)
			{
				if (_cancel_req == null)
					_cancel_req = _term_reason ?? new QmInterfaces.Failure(0, "Unknown");

				_record.reject_code = _cancel_req.code;
				_record.reject_text = _cancel_req.text;
				_preq.OnPCallCanceled(this, _cancel_req.code, _cancel_req.text);
			}
			else if (_term_reason.code >= 400)
			{
				_preq.OnPCallFailed(this, _term_reason.code, _term_reason.text);
			}
			else if (_term_reason.code == 202) // transfer ok:
			{
				_preq.OnPCallTransferOK(this);
				return;
			}
			else
			{
				_preq.OnPCallTerminated(this);
				return;
			}

			// database!!
			dbWriter.PollingCallInfo(_record, QueueNumber);
		}
		catch (Exception ex)
		{
			logger.LogWarning("OnPCallTerminated {ErrorMessage}", ex.Message);
		}
		finally
		{
			// This runs on every path, including the early returns and exceptions, so the agent is
			// never left reserved for this queue call.
			QAgent.Unreserve(_qcall);
		}
	}

	private void PCall_OnRinging(PollingOmCall pcall)
	{
		_pbx_cid = (uint) pcall.CallId;
		_record.poll_chid = pcall.HistoryId;

		OnPCallRinging();
	}


	private void PCall_OnEstablished(PollingOmCall pcall, ActiveConnection ac)
	{
		// The answering party is the on-behalf-of number when there is one, and otherwise the
		// device's own number.
		string actual_abent = ac.OnBehalfOf?.Number ?? ac.DN?.Number;
		bool   redirected = false;
		// If someone other than the dialed agent answered, two records result. For example, agent
		// 101 is dialed and 102 picks up: 101 gets a closed record with 200, then a new
		// zero-length record for 102 is given 203 if 102 belongs to this queue, or 204 if not.
		if (ac.DN != null && QAgent.ANumber != actual_abent)
		{
			// the call was picked up!

			_record.timeEnd     = DateTime.Now;
			_record.reject_code = 200;
			_record.reject_text = "Another agent has answered";

			dbWriter.PollingCallInfo(_record, QueueNumber);

			_record = new PollCallRecord
            {
				dialed_number = _record.dialed_number,
				poll_chid   = _record.poll_chid,
				qcall_chid  = _record.qcall_chid,
				agent_dn    = actual_abent,
				timeStart   = DateTime.Now
			};
			_record.timeEnd = _record.timeStart;

			// The original agent's reservation is released here because the attempt now belongs to
			// the answerer. Agent 102 in the example is reserved in place of 101.
			QAgent.Unreserve(_qcall);
			// detect what happened
			var new_agent = _preq.QueueCall.OwnerQueue.FindAgent(actual_abent);
			if (new_agent != null)
			{
				_record.reject_code = 203;
				_record.reject_text = "Picked up by another agent of this queue";
				QAgent = new_agent;
				QAgent.ReserveForPoll(_preq.QueueCall);
			}
			else 
			{
				_record.reject_code = 204;
				_record.reject_text = "Picked up by not an agent";
				AnsweredBy = actual_abent;
				logger.LogTrace("Polling call {Id} was picked up by {Value}", pcall.CallGUID, AnsweredBy);
			}

			redirected = true;
		}

		// answered!
		if (!IsCanceled)
		{
           // The record is written once here for every connect, with code 202 unless a pickup code
           // was already set.
           _preq.OnPCallConnected(this);
			if (!redirected)
			{
				_record.timeEnd     = DateTime.Now;
				_record.reject_code = 202;
				_record.reject_text = "Answered";
			}
			dbWriter.PollingCallInfo(_record, QueueNumber);
		}
		else if (!_cancel_sent)
		{
			if (_cancel_req == null)
				_cancel_req = _term_reason ?? new QmInterfaces.Failure(0, "Unknown");

			_cancel_sent = true;
			_cancel_sent = PCall.Reject(_cancel_req.code, _cancel_req.text);
			if (_cancel_sent)
				LogMessages.PollDropCall(logger, QueueNumber, QAgent.DialingNumber, PCallUID, _cancel_req.code, _cancel_req.text);
		}
	}

	private void PCall_OnTerminated(PollingOmCall pcall, QmInterfaces.Failure f)
	{
		// The failure is copied and stored first, since Cancel and the reject paths check it to
		// see whether the attempt has ended.
		_term_reason = new QmInterfaces.Failure(f.code, f.text);

		if (PCall != null)
		{
			// Unsubscribing stops any later event from the PollingOmCall from reaching an attempt
			// that has already ended.
			PCall.OnTerminated  -= PCall_OnTerminated;
			PCall.OnEstablished -= PCall_OnEstablished;
			PCall.OnRinging     -= PCall_OnRinging;
		}
		_record.timeEnd     = DateTime.Now;
		_record.reject_code = _term_reason.code;
		_record.reject_text = _term_reason.text;
		OnPCallTerminated();
	}
}

} //namespace
