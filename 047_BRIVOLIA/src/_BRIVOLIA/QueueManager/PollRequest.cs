/*
 * Rings queue agents for one waiting call in timed rounds. Each batch of agents becomes polling
 * calls that are started and kept in a shared list. A round timer expires any call still
 * unanswered. The outcome callbacks (the OnPCall methods) take a call off the list and pass the
 * event to the owning queue call. The list lock also guards the completed flag and the answered
 * call, so cancel, expiry, answer and round callbacks can arrive from different threads. The first
 * agent to answer wins, and every other attempt is canceled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.QueueManager.Misc;

namespace _BRIVOLIA.QueueManager
{
  public class PollRequest
  {
    /// <summary>
    /// Seconds. While a round is running, no agent is added if less than this is left, because
    /// round expiry would cancel it almost at once.
    /// </summary>
    internal static double MinRingingTime = 3.0;

    private readonly ILogger<PollRequest> logger;
    private readonly IScheduler scheduler;
    private readonly QCall _qc;

    private readonly List<PollingCall> _pcalls = new List<PollingCall>();
    /// <summary>
    /// Kept for Recancel. Until CancelPoll runs, these hold 200 and "Internal".
    /// </summary>
    private int _cancel_code = 200;
    private string _cancel_reason = "Internal";
    private bool _in_progress;
    private bool _completed;
    private DateTime _poll_start;
    private DateTime _poll_round_start;
    private DateTime _poll_expires_at, _round_expires_at;
    /// <summary>
    /// The first polling call to report connected. While it is set, no agents are added and round
    /// expiry does nothing.
    /// </summary>
    private PollingCall _connected_pcall;
    /// <summary>
    /// The pending round-expiry task. It is replaced each time a round is scheduled.
    /// </summary>
    private ScheduledTask _expired_round; 

    internal QCall QueueCall { get => _qc; }
    internal bool Completed { get { lock (_pcalls) { return _completed; } } }
    internal bool IsActive { get => _in_progress; }

    internal bool IsRecordingDisabled { get; private set; }
    internal bool IsRecordingRequired { get; private set; }
    internal string From { get => Helpers.MakeNameAddr(logger, _qc.OwnerQueue.QCfg.Name, _qc.CallerNum, _qc.CallerName, new string[] { "nf=q" }); }
    internal string QCallHistoryId { get; private set; }
    public bool IsReadyForPoll { get => _qc.IsReadyForPolling; }

    public PollRequest(ILogger<PollRequest> logger, IScheduler scheduler, QCall qc)
    {
      this.logger = logger;
      this.scheduler = scheduler;
      _qc = qc;
      QCallHistoryId = _qc.InCallHistoryId;
    }

    /// <summary>
    /// Sets _completed under the lock so no more agents are added, then cancels every listed
    /// polling call with the given code. The code and reason are stored for Recancel.
    /// </summary>
    public void CancelPoll(int reason_code, string reason)
    {
      LogMessages.PollStopped(logger, $"Canceled ({reason})", _qc.InCallGUID);
      _cancel_code = reason_code;
      _cancel_reason = reason;
      lock (_pcalls)
      {
        _completed = true;
        logger.LogTrace("PR _completed={Value}", _completed);
        foreach (PollingCall pc in _pcalls)
        {
          pc.Cancel(reason_code, reason);
        }
      }
    }

    /// <summary>
    /// Repeats the last stored cancellation. AddAgentsToPoll uses it when the queue call refuses to
    /// start the poll.
    /// </summary>
    public void Recancel()
    {
      CancelPoll(_cancel_code, _cancel_reason);
    }

    /// <summary>
    /// Sets the flag on this request and passes it to every polling call already in the list.
    /// </summary>
    internal void ProhibitCallRecording()
    {
      logger.LogTrace("Poll recording is disabled for {Call}", QueueCall);
      lock (_pcalls)
      {
        IsRecordingDisabled = true;
        foreach (PollingCall pc in _pcalls)
        {
          pc.DisableCallRecording();
        }
      }
    }

    /// <summary>
    /// Sets the flag on this request and passes the request to every polling call already in the
    /// list.
    /// </summary>
    internal void RequestCallRecording()
    {
      logger.LogTrace("Poll recording is requested (opt-in) for {Call}", QueueCall);
      lock (_pcalls)
      {
        IsRecordingRequired = true;
        foreach (PollingCall pc in _pcalls)
        {
          pc.RequestedCallRecording();
        }
      }
    }

    /// <summary>
    /// Ends the whole poll. Each polling call that is not already canceled is reported to the queue
    /// call as expired and then canceled with 408. Calls that are already canceled are skipped, so
    /// they are not reported twice.
    /// </summary>
    public void ExpirePoll()
    {
      LogMessages.PollStopped(logger, "Expired", _qc.InCallGUID);
      lock (_pcalls)
      {
        _completed = true;
        logger.LogTrace("PR _completed={Value}", _completed);
        foreach (PollingCall pc in _pcalls)
        {
          if (!pc.IsCanceled)
          {
            _qc.OnPCallExpired(pc);
            pc.Cancel(408, "Poll expired");
          }
        }
      }
    }

    internal CallsQ GetOwnerQueue()
    {
      return _qc.OwnerQueue;
    }

    /// <summary>
    /// Returns false once an agent has answered, the call is not ready, or the poll is completed.
    /// During a round it also returns false when the list is full or the time left is between 0 and
    /// MinRingingTime (e.g. 2.5 s left with the 3.0 s minimum). Time left of zero or less means the
    /// round is over, so agents are accepted and start a new round.
    /// </summary>
    internal bool WillAcceptAgentsInPoll()
    {
      lock (_pcalls)
      {
        if (_connected_pcall != null || !IsReadyForPoll)
        {
          return false;
        }

        if (_completed)
        {
          return false;
        }       

        if (_in_progress)
        {
          double rem = (_round_expires_at - DateTime.UtcNow).TotalSeconds;
          if (rem > 0 && rem < MinRingingTime)
          {
            return false;
          }

          if (_pcalls.Count >= _qc.OwnerQueue.MaxAgentsInPoll)
          {
            return false;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Creates and starts polling calls up to MaxAgentsInPoll. Agents whose call started are
    /// removed from the given list. After the lock is released, the method decides: the first batch
    /// starts the poll, a batch into an empty or expired round starts a new round, and any other
    /// batch joins the current round.
    /// </summary>
    internal void AddAgentsToPoll(List<QAgent> agents)
    {
      try
      {        
        int prev_cnt;
        List<QAgent> make_a_call = new List<QAgent>();

        lock (_pcalls)
        {
          if (_connected_pcall != null)
          {
            logger.LogTrace("Agent {Number} already connected", _connected_pcall.QAgent.ANumber);
            return;
          }
          // Count before this batch. Zero means every call of the last round has left the list, so
          // the batch starts a new round.
          prev_cnt = _pcalls.Count;
          foreach (QAgent qa in agents)
          {
            // Checked for each agent, so the batch stops at the limit. For example, with a limit
            // of 5 and 3 calls listed, only two more are created.
            if (_completed || _pcalls.Count >= _qc.OwnerQueue.MaxAgentsInPoll)
            {
              break;
            }
            try
            {
              PollingCall pc = _qc.OwnerQueue.MakePollingCall(_qc, qa);
              if (pc == null)
              {
                continue;
              }
              logger.LogTrace("New polling call is created {Data}", pc);
              // The call is listed even when StartCall returns false. Only agents whose call
              // started are removed from the caller's list and announced to the queue call.
              _pcalls.Add(pc);
              if (pc.StartCall(this))
              {
                make_a_call.Add(qa);
              }
            }
            catch
            {
              logger.LogTrace("Cannot make polling call to agent {Number}", qa.ANumber);
            }
          }
        }

        foreach (QAgent qa in make_a_call)
        {
          agents.Remove(qa);
        }

        if (make_a_call.Count > 0)
        {
          // Time left in the round, read once. Zero or less means the round timer has already
          // fired.
          double rem = (_round_expires_at - DateTime.UtcNow).TotalSeconds;
          IEnumerable<string> names = make_a_call.Select((qa) => qa?.Name);

          if (!_in_progress)
          {
            // The queue call may refuse the start. In that case the new polling calls are canceled
            // with the last stored code.
            if (_qc.OnPollStarted(names))
            {
              _in_progress = true;
              _poll_start = _poll_round_start = DateTime.UtcNow;
              _poll_expires_at = _qc.ExpiresAt;
              // With a 20 s round duration, the round ends 20 s after its start.
              // ScheduleExpiration later caps this at the call's ExpiresAt.
              _round_expires_at = _poll_round_start + _qc.OwnerQueue.PollRoundDuration;
              ScheduleExpiration();
            }
            else
            {
              Recancel();
            }
          }
          else
          if (prev_cnt == 0 || rem <= 0)
          {
            _poll_round_start = DateTime.UtcNow;
            _round_expires_at = _poll_round_start + _qc.OwnerQueue.PollRoundDuration;
            _qc.OnPollRoundStarted(names);
            ScheduleExpiration();
          }
          else
          {
            _qc.OnPollAddedAgents(names);
          }
        }
      }
      catch (Exception ex)
      {
        LogMessages.Exception(logger, "Queue" + _qc?.OwnerQueue?.Number + ": AddAgentsToPoll()", ex);
      }
    }

    /// <summary>
    /// Cancels any pending round timer, then caps the round end at the poll end so no round
    /// outlives the queue call's expiry. The delay is truncated to whole milliseconds, so 19999.6
    /// ms becomes 19999.
    /// </summary>
    private void ScheduleExpiration()
    {
      lock (_pcalls)
      {
        if (_expired_round != null)
        {
          scheduler.CancelScheduledTask(_expired_round);
          _expired_round = null;
        }
        if (_round_expires_at > _poll_expires_at)
        {
          _round_expires_at = _poll_expires_at;
        }
        _expired_round = scheduler.ScheduleTaskIn(PollingRoundExpired, (long)(_round_expires_at - DateTime.UtcNow).TotalMilliseconds);
      }
    }

    /// <summary>
    /// Timer callback. It returns at once if the poll is completed or answered; otherwise it
    /// expires every unanswered polling call. Unlike ExpirePoll, it leaves _completed false, so the
    /// next batch from AddAgentsToPoll starts a new round.
    /// </summary>
    private void PollingRoundExpired()
    {
      lock (_pcalls)
      {
        _expired_round = null;

        if (_completed || _connected_pcall != null)
        {
          return;
        }     
        
        if(logger.IsEnabled(LogLevel.Trace))
        {
          logger.LogTrace("Polling round expired for call {Id}, pcalls: {Data}", _qc.InCallGUID, Helpers.Print(_pcalls, ", "));
        }

        foreach (PollingCall pc in _pcalls)
        {
          if (!pc.IsCanceled)
          {
            _qc.OnPCallExpired(pc);
            pc.Cancel(408, "Poll expired");
          }
        }
      }
    }

    /// <summary>
    /// Each outcome callback removes the polling call under the lock and then reports to the queue
    /// call outside it.
    /// </summary>
    internal void OnPCallFailed(PollingCall pc, int code, string reason)
    {
      lock (_pcalls)
      {
        _pcalls.Remove(pc);
      }
      _qc.OnPCallFailed(pc, code, reason);
    }

    internal void OnPCallCanceled(PollingCall pc, int code, string reason)
    {
      lock (_pcalls)
      {
        _pcalls.Remove(pc);
      }
      _qc.OnPCallCanceled(pc, code, reason);
    }

    internal void OnPCallTerminated(PollingCall pc)
    {
      lock (_pcalls)
      {
        _pcalls.Remove(pc);
      }
      _qc.OnPCallTerminated(pc);
    }

    internal void OnPCallTransferOK(PollingCall pc)
    {
      lock (_pcalls)
      {
        _pcalls.Remove(pc);
      }
      // A transfer success is forwarded only while the queue call's _callback_performed is false.
      if (_qc._callback_performed == false)
      {
        _qc.OnPCallTransferSucceeded(pc);
      }
    }

    internal void OnPCallRinging(PollingCall pc)
    {
      _qc.OnPCallRinging(pc);
    }

    /// <summary>
    /// The first answer wins: it becomes the connected call, and every other listed call is
    /// canceled. A later answer from a different call is canceled with the simultaneous-answer
    /// reason, and a repeated report from the winner is ignored. The queue call is told outside the
    /// lock.
    /// </summary>
    internal void OnPCallConnected(PollingCall pc)
    {
      lock (_pcalls)
      {
        if (_connected_pcall != null)
        {
          if (_connected_pcall != pc)
          {
            pc.Cancel(200, "Another agent has answered (sim. answ.)");
          }
          return;
        }
        _connected_pcall = pc;
        foreach (PollingCall p in _pcalls)
        {
          if (p != pc)
          {
            p.Cancel(200, "Another agent has answered");
          }
        }
      }
      _qc.OnPCallConnected(pc);
    }

    /// <summary>
    /// Drops the answered agent and clears _completed so agents can be added again. _in_progress
    /// stays set, so the next batch starts a new round or joins the current one; the poll itself is
    /// not restarted.
    /// </summary>
    internal void OnTransferFailed()
    {
      lock (_pcalls)
      {
        if (_connected_pcall != null)
        {
          _connected_pcall.Cancel(200, "Failed transfer");
          _connected_pcall = null;
        }

        _completed = false;
        _connected_pcall = null;
        logger.LogTrace("PR _completed={Value}", _completed);
      }
    }

    /// <summary>
    /// Cancels nothing here. The other listed calls were canceled when the agent answered.
    /// </summary>
    internal void OnTransferSuccessful()
    {
      lock (_pcalls)
      {
        _completed = true;
        logger.LogTrace("PR _completed={Value}", _completed);
      }
    }

    /// <summary>
    /// State precedence is Completed, then Answered, then Active, then Waiting. The state is
    /// followed by the number of listed polling calls.
    /// </summary>
    public override string ToString()
    {
      lock (_pcalls)
      {
        return string.Format("PR:{0} @ {3} [{1}/{2}]", _qc.InCallGUID, _completed ? "Completed" : _connected_pcall != null ? "Answered" : _in_progress ? "Active" : "Waiting", _pcalls.Count, GetOwnerQueue().ToString());
      }
    }
  }
}
