/*
 * Schedules the agent requests of waiting queue calls on one background thread. AddRequest puts
 * each new PollRequest in a priority list or a normal list and wakes the thread. The thread runs
 * the priority list first, then the normal list, removes completed requests, and asks each owner
 * queue for agents to add to a request's poll. Every 10 seconds or so, a quiet wait period also
 * logs a state report.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager
{

public class PollProcessor : IPollProcessor
{
	private readonly IScheduler scheduler;
	private readonly ILoggerFactory loggerFactory;
	private readonly ILogger<PollProcessor> logger;
	/// <summary>
	/// A manual-reset event: AddRequest and Stop set it, and the thread resets it after each wake.
	/// </summary>
	private readonly EventWaitHandle _wait = new(false, EventResetMode.ManualReset);
	private readonly List<PollRequest> _priority_queue = new List<PollRequest>();
	private readonly List<PollRequest> _normal_queue = new List<PollRequest>();
	private readonly Thread _thread;
	private bool _stop;
	private DateTime _last_report = DateTime.UtcNow;

	private const uint ReportPeriod = 10; // 10 seconds

	public PollProcessor(IScheduler scheduler, ILoggerFactory loggerFactory)
	{
		this.scheduler = scheduler;
		this.loggerFactory = loggerFactory;
		this.logger = loggerFactory.CreateLogger<PollProcessor>();
		_thread = new Thread(ThreadFn);
	}

	public void Start()
	{
		_thread.Name = "PollProcessor";
		_thread.Start();
	}

	public void Stop()
	{
		// The flag is set before the event so the woken thread sees it and exits. Join waits at
		// most 3 seconds.
		_stop = true;
		_wait.Set();
		_thread.Join(3000);
	}

	private void ThreadFn()
	{ 
		LogMessages.ThreadStarts(logger, "PollProcessor's");

		while (!_stop)
		{
			// Both lists are processed on every pass, whether the wait ended by signal or by the
			// 500 ms timeout.
			if (!_wait.WaitOne(500))
			{ Idle(); }
			else
				_wait.Reset();

			if (_stop) break;

			try
			{
				ProcessReqQueue(_priority_queue);
				ProcessReqQueue(_normal_queue);
			}
			catch (Exception ex)
			{
				LogMessages.Exception(logger, "PollProc.Thread", ex);
			}
		}
		LogMessages.ThreadStops(logger, "PollProcessor's");
	}

	/// <summary>
	/// Works on a copy taken under the lock, so AddRequest can add requests while this pass runs.
	/// Removal still locks the live list.
	/// </summary>
	private void ProcessReqQueue(List<PollRequest> requests)
	{
		PollRequest[] arr;
		lock (requests)
			arr = requests.ToArray();
		if (arr.Length == 0) return;

		var cq_checked = new HashSet<int>();

		foreach (var pr in arr)
		{
			if (pr.Completed)
			{
				lock (requests)
					requests.Remove(pr);
				continue;
			}

			var owner = pr.GetOwnerQueue();
			// Once an owner queue is marked checked in this pass, later requests owned by that
			// queue are skipped until the next pass.
			if (cq_checked.Contains(owner.GetHashCode()))
				continue;

			if (pr.WillAcceptAgentsInPoll())
			{
				var ags = owner.SelectAgentsForPoll(pr.QueueCall);
                bool queue_is_congested = false;
				if (ags.Count != 0)
				{
					if (logger.IsEnabled(LogLevel.Trace))
                        logger.LogTrace("Selected agents for poll: {Data}", string.Join(",", ags.Select(x => x.ANumber)));
                    pr.AddAgentsToPoll(ags);
					if (ags.Count > 0)
						owner.ReleaseAgents(ags, pr.QueueCall);
					queue_is_congested = true;
				}
				else
				if (owner.IsUnattended)
				{
					owner.OnUnattended();
				}
				
				// A queue is marked only when it found no agents for this request and may skip
				// other calls. In that case its later waiting requests in the pass would find none
				// either.
				if (!queue_is_congested && owner.CanSkipOthercalls)
				{	// NOTE: hash OMQ, but not Q - in order to process both
					// OMQ and Q, otherwise it will be always enough time to process
					// what we want, and OMQ will be always at the second place.
					cq_checked.Add(owner.GetHashCode());
				}
			}
		}
	}

	private void Idle()
	{
		// The report is written only from timeout wakes and only if more than 10 seconds have
		// passed since the last one.
		if ((DateTime.UtcNow - _last_report).TotalSeconds > ReportPeriod)
		{
			_last_report = DateTime.UtcNow;
			PrintReport();
		}
	}

	private void PrintReport()
	{
		PollRequest[] arr;
		lock (_priority_queue)
			arr = _priority_queue.ToArray();
		StringBuilder rep = new StringBuilder();
		rep.AppendLine("Poll processor state:");
		if (arr.Length != 0)
		{
			rep.AppendLine("=Priority requests:");
			PrintRepQueue(arr, rep);
		}

		lock (_normal_queue)
			arr = _normal_queue.ToArray();
		rep.AppendLine("=Normal requests:");
		PrintRepQueue(arr, rep);
		LogMessages.Statistics(logger, rep);
	}

	private static void PrintRepQueue(PollRequest[] arr, StringBuilder rep)
	{
		int count = arr.Length;
		int active = 0;
		foreach (var pr in arr)
		{
			rep.Append("  * ").Append(pr).AppendLine();
			if (pr.IsActive)
				++active;
		}
		rep.AppendFormat("=Total: {0} requests / {1} active", count, active).AppendLine();
	}

	/// <summary>
	/// Priority requests go to the end of their list. A normal request is inserted before the first
	/// waiting, uncompleted request whose ticket is greater than or equal to its own. For example,
	/// waiting tickets 5, 9 and 12 with a new ticket 10 insert it before 12. Ticket ids must parse
	/// as Int32, or Int32.Parse throws out of this method.
	/// </summary>
	public PollRequest AddRequest(QCall qc, bool priority)
	{	// NOTE: cannot lock(_cc_mon) here!! - deadlock
		var pr = new PollRequest(loggerFactory.CreateLogger<PollRequest>(), scheduler, qc);
		if (priority)
		{
			lock(_priority_queue)
				_priority_queue.Add(pr);
		}
		else
		{
			lock (_normal_queue)
			{
                var i = -1;

                for (int idx = 0; idx < _normal_queue.Count; idx++)
                {
                    var poll = _normal_queue[idx];
                    if (!poll.Completed && poll.QueueCall.State == QCallState.WaitingInQueue && Int32.Parse(pr.QueueCall.IncomingCall.TicketId) <= Int32.Parse(poll.QueueCall.IncomingCall.TicketId))
                    {
                        i = idx;
						break;
                    }
                }

                //already polls and polling was not starting
                if (i == -1)
                {
                    _normal_queue.Add(pr);
                }
                else
                {
                    _normal_queue.Insert(i, pr);
                }
			}
		}
		_wait.Set();
		return pr;
	}
}

} //namespace
