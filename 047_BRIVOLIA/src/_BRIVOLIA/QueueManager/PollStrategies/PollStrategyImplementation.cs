/*
 * Seven IPollStrategy rules choose which queue agents to reserve for one waiting call, and each
 * returns the agents it reserved. Every Select first tries agents whose AvailState has the Avail
 * bit. If none are found and the owner queue is NeverBusy, it gives up when some agent is already
 * polling for the call, and otherwise retries with wider availability masks. Each DoSelect claims
 * agents through ReserveForPoll. The ref StrategyQCState carries per-call memory: Set holds the
 * agent ids already tried, and data holds the current skill group. Some rules also keep state on
 * the instance across calls, and Initialize resets it.
 */
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager.PollStrategies;

/// <summary>
/// Rings exactly one agent per Select, taking the highest WaitingInQueue first. It records tried
/// agents in index.Set, so repeated Selects for the same call walk down the list.
/// </summary>
internal class PS_LongestWaiting : IPollStrategy
{
	private readonly ILogger _logger;

	public PS_LongestWaiting(ILogger logger)
	{
		_logger = logger;
		CanSkipOthercalls = true;
	}

	public void Initialize(IEnumerable<QAgent> agents)
	{
		foreach (var x in agents)
		{
			x.ResetStats();
		}
	}

	public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
	{
		// Snapshot of the call's state, taken because a failed DoSelect clears index.Set.
		// Restoring it lets the fallback passes still skip agents tried in earlier rounds.
		var qci = index.Clone();

		// first try AVAIL
		var q = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
		// The fallback runs only when no Avail agent could be reserved and the queue is NeverBusy;
		// otherwise the empty list goes back as is.
		if (q.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
		{
			// maybe we have agents polling for this call?
			if (agents.Any(x => x.Agent.IsPollingFor(qc)))
			{
				// call has been polled to some agents, ignore this call
				return new List<QAgent>();
			    }
			// NeverBusy state
			// ok, let's check BUSY / RELOGIN already
			index = qci.Clone();
			q = DoSelect(qc, agents, Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			// Busy and Logout agents come before Forward and None. When an Avail agent exists but
			// was skipped (already tried or not reservable), an empty list is returned instead of
			// widening further.
			if (q.Count == 0)
			{
				// no Busy/Relogin
				// check AVAIL
				if (agents.Any(x => x.AvailState == Agent.Availability.Avail))
				{
					// Avail state exists for sure, let's select more
					return q;
				}

				// The snapshot is reused directly because it is not needed after this last pass.
				index = qci; //Restore
				return DoSelect(qc, agents, Agent.Availability.Forward | Agent.Availability.None | Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			}
		}

		return q;
	}

	private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState index)
	{
		var result = new List<QAgent>();
		// The ordering is lazy and stable, so agents with equal waiting time keep their array
		// order. It is enumerated once for the trace log and again by the loop.
		var s = agents.OrderByDescending(qa => qa.WaitingInQueue);
		if (_logger.IsEnabled(LogLevel.Trace))
		{
			_logger.LogTrace("Waiting times in order: [{Data}]", string.Join("", s.Select(x => $"{x}({x.WaitingInQueue})")));
		}

		foreach (var a in s)
		{
			// An agent qualifies when its AvailState shares any bit with the mask.
			if ((a.AvailState & mask) == 0)
			{
				_logger.LogTrace("LongestWaiting check: agent {Agent} is not available, WT = {Value}", a, a.WaitingInQueue);
				continue;
			}

			if (index.Set.Contains(a.AgentId))
			{
				_logger.LogTrace("LongestWaiting check: agent {Agent} has been polled for this call already, WT = {Value}", a, a.WaitingInQueue);
				continue;
			}

			if (!a.ReserveForPoll(qc))
			{
				continue;
			}

			_logger.LogTrace("LongestWaiting check: agent {Agent} is selected, WT = {Value}", a, a.WaitingInQueue);
			result.Add(a);
			index.Set.Add(a.AgentId);
			// Returns after the first reservation, so the result never holds more than one agent.
			return result;
		}

		// Reached when every eligible agent was tried or not reservable. Clearing Set restarts the
		// cycle on the next Select. Example: A waited 30 s and B 10 s. The first call gives A with
		// Set {A}, then B with Set {A,B}, then empty with Set cleared, then A again.
		index.Set.Clear();
		return result;
	}

	public int GetMaxAgentsInPoll()
	{
		return 1;
	}

	public string Name()
	{
		return "Longest Waiting";
	}

	public bool CanSkipOthercalls { get; }
}

/// <summary>
/// Reserves up to _max_agents matching agents in array order and ignores the per-call index.
/// CanSkipOthercalls is never assigned, so it stays false.
/// </summary>
internal class PS_RingAll : IPollStrategy
{
	private readonly int _max_agents;

	public PS_RingAll(int max_agnts)
	{
		_max_agents = max_agnts;
	}

	public void Initialize(IEnumerable<QAgent> agents)
	{
	}

	public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
	{
		var r = DoSelect(qc, agents, Agent.Availability.Avail);

		// Only one fallback pass, which accepts Busy, Forward, None and Logout at once.
		if (r.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
		{
			if (agents.Any(x => x.Agent.IsPollingFor(qc)))
			{
				return new List<QAgent>();
			}

			return DoSelect(qc, agents, Agent.Availability.Busy | Agent.Availability.Forward | Agent.Availability.None | Agent.Availability.Logout);
		}

		return r;
	}

	private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask)
	{
		var result = new List<QAgent>();
		var select = agents.Where(x => (x.AvailState & mask) != 0).ToArray();
		if (@select.Length == 0)
		{
			return result;
		}

		foreach (var a in @select)
		{
			if (!a.ReserveForPoll(qc))
			{
				continue;
			}

			result.Add(a);
			// The limit is checked after adding, so a limit of zero or less still yields one
			// agent.
			if (result.Count >= _max_agents)
			{
				return result;
			}
		}

		return result;
	}

	public int GetMaxAgentsInPoll()
	{
		return _max_agents;
	}

	public string Name()
	{
		return $"RingAll ({_max_agents})";
	}

	public bool CanSkipOthercalls { get; }
}

/// <summary>
/// _last_pos is the array index where the next scan starts. It is shared by every call using this
/// instance, so consecutive calls start after the agents already visited.
/// </summary>
internal class PS_RoundRobin : IPollStrategy
{
	private int _last_pos;
	private readonly int _max_sel;

	public PS_RoundRobin(int max)
	{
		_max_sel = max;
		CanSkipOthercalls = true;
	}

	public void Initialize(IEnumerable<QAgent> agents)
	{
		_last_pos = 0;
	}

	public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
	{
		var r = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
		if (r.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
		{
			if (agents.Any(x => x.Agent.IsPollingFor(qc)))
			{
				// call has been polled to some agents, ignore this call
				return new List<QAgent>();
			}

			// This fallback leaves out Logout agents, unlike the other rules.
			return DoSelect(qc, agents, Agent.Availability.Busy | Agent.Availability.Forward | Agent.Availability.None, ref index);
		}

		return r;
	}

	private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState c)
	{
		var result = new List<QAgent>();
		// Scans the tail from _last_pos. When _last_pos is at or past the end, the tail is empty
		// and the scan goes straight to the wrap-around.
		var tail = agents.Skip(_last_pos).ToList();
		foreach (var a in tail)
		{
			// Incremented for every agent visited, including skipped ones. Example: with four
			// agents, a limit of 1 and _last_pos 0, reserving A1 leaves _last_pos at 1, so the
			// next call starts at A2.
			_last_pos++;
			if ((a.AvailState & mask) == 0)
			{
				continue;
			}

			if (!a.ReserveForPoll(qc))
			{
				continue;
			}

			result.Add(a);
			if (result.Count >= _max_sel)
			{
				return result;
			}
		}

		//Start from Beginning:
		_last_pos = 0;
		// The head part, the agents before the old start position, is found by Except. _last_pos
		// is recounted from 0 so it again points just past the last agent visited. Example: with
		// start 3 and four agents, an ineligible A4 wraps the scan, and reserving A1 leaves 1.
		var head = agents.Except(tail).ToList();

		foreach (var a in head)
		{
			_last_pos++;
			if ((a.AvailState & mask) == 0)
			{
				continue;
			}

			if (!a.ReserveForPoll(qc))
			{
				continue;
			}

			result.Add(a);
			if (result.Count >= _max_sel)
			{
				return result;
			}
		}

		return result;
	}

	public int GetMaxAgentsInPoll()
	{
		return _max_sel;
	}

	public string Name()
	{
		return $"Round Robin ({_max_sel})";
	}

	public bool CanSkipOthercalls { get; }
}

/// <summary>
/// Rings one agent: the lowest numbered skill group first, and within it the agent with the fewest
/// TotalServiced. index.data holds the group of the last pick, and index.Set holds the agents
/// already tried in it.
/// </summary>
internal class PS_SkillRouting_FewestAnswered : IPollStrategy
{
	private readonly ILogger _logger;

	public PS_SkillRouting_FewestAnswered(ILogger logger)
	{
		_logger = logger;
		CanSkipOthercalls = true;
	}

	public int GetMaxAgentsInPoll()
	{
		return 1;
	}

	public void Initialize(IEnumerable<QAgent> agents)
	{
	}

	public string Name()
	{
		return "Skill Based Routing Fewest Answered";
	}

	public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
	{
		// Same fallback sequence and index restore as the longest-waiting rule.
		var qci = index.Clone();

		// first try AVAIL
		var q = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
		if (q.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
		{
			// maybe we have agents polling for this call?
			if (agents.Any(x => x.Agent.IsPollingFor(qc)))
			{
				// call has been polled to some agents, ignore this call
				return new List<QAgent>();
			    }
			// NeverBusy state
			// ok, let's check BUSY / RELOGIN already
			index = qci.Clone();
			q = DoSelect(qc, agents, Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			if (q.Count == 0)
			{
				// no Busy/Relogin
				// check AVAIL
				if (agents.Any(x => x.AvailState == Agent.Availability.Avail))
				{
					// Avail state exists for sure, let's select more
					return q;
				}

				index = qci; //Restore
				return DoSelect(qc, agents, Agent.Availability.Forward | Agent.Availability.None | Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			}
		}

		return q;
	}

	private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState index)
	{
		if (agents == null || agents.Length == 0)
		{
			return new List<QAgent>();
		}

		try
		{
			var f = agents.Where(x => (x.AvailState & mask) != 0).ToList();
			// For strings, Min skips nulls and returns null on an empty sequence, so no eligible
			// agent leads to the empty return below.
			var skill = f.Min(x => x.SkillGroup);
			if (skill == null)
			{
				return new List<QAgent>();
			}

			// Groups must parse as integers; a parse failure throws into the catch and yields no
			// agent. Only groups from the lowest one up to 5 are searched. Example: a lowest group
			// of "2" checks "2", "3", "4" and "5".
			for (var i = int.Parse(skill); i <= 5; i++)
			{
				skill = $"{i}";
				var l = f.Where(x => x.SkillGroup == skill).ToArray();
				// When the remembered group's size equals the tried count, everyone there has had
				// a turn, so the group restarts. This compares counts, not ids.
				if (skill == index.data && l.Length == index.Set.Count)
				{
					index.Set.Clear();
				}

				foreach (var a in l.OrderBy(x => x.TotalServiced))
				{
					// Skips agents already tried, but only within the remembered group.
					if (skill == index.data && index.Set.Contains(a.AgentId))
					{
						continue;
					}

					if (!a.ReserveForPoll(qc))
					{
						continue;
					}

					// Moving to another group starts a fresh tried set for it.
					if (skill != index.data)
					{
						index.Set.Clear();
						index.data = skill;
					}

					index.Set.Add(a.AgentId);
					_logger.LogTrace("SBR_FA - agent {Number} with skill {Group} is selected for poll", a.ANumber, a.SkillGroup);
					return new List<QAgent> { a };
				}
			}

			// Nothing was reservable in any group, so the next Select starts without exclusions.
			index.Set.Clear();
			_logger.LogTrace("SBR_FA - Cannot find agents for poll");
		}
		catch
		{
		}

		return new List<QAgent>();
	}

	public bool CanSkipOthercalls { get; }
}

/// <summary>
/// Picks one random agent from the lowest group that has a reservable agent. The per-call index is
/// neither read nor written.
/// </summary>
internal class PS_SkillRouting_HuntRandom : IPollStrategy
{
	private readonly ILogger _logger;

	public PS_SkillRouting_HuntRandom(ILogger logger)
	{
		_logger = logger;
		CanSkipOthercalls = true;
	}

	public int GetMaxAgentsInPoll()
	{
		return 1;
	}

	public void Initialize(IEnumerable<QAgent> agents)
	{
	}

	public string Name()
	{
		return "Skill Based Routing Hunt Random Start";
	}

	public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
	{
		var l = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
		if (l.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
		{
			if (agents.Any(x => x.Agent.IsPollingFor(qc)))
			{
				return new List<QAgent>();
			}

			// No index snapshot is needed, since this DoSelect keeps no per-call state.
			l = DoSelect(qc, agents, Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			if (l.Count == 0)
			{
				// ok, let's check BUSY / RELOGIN already
				if (agents.Any(x => x.AvailState == Agent.Availability.Avail))
				{
					// Avail state exists for sure, let's select more
					return l;
				}

				//otherwise, continue
				return DoSelect(qc, agents, Agent.Availability.Forward | Agent.Availability.None | Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			}
		}

		return l;
	}

	private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState c)
	{
		if (agents == null || agents.Length == 0)
		{
			return new List<QAgent>();
		}

		try
		{
			var f = agents.Where(x => (x.AvailState & mask) != 0).ToList();
			var skill = f.Min(x => x.SkillGroup);
			if (skill == null)
			{
				return new List<QAgent>();
			}

			for (var i = int.Parse(skill); i <= 5; i++)
			{
				skill = $"{i}";
				var l = f.Where(x => x.SkillGroup == skill).ToList();
				while (l.Count > 0)
				{
					// Random.Shared is the shared thread-safe generator.
					var a = l[Random.Shared.Next(l.Count)];
					if (a.ReserveForPoll(qc))
					{
						_logger.LogTrace("SBR_HR - agent {Number} with skill {Group} is selected for poll", a.ANumber, a.SkillGroup);
						return new List<QAgent> { a };
					}

					// A failed agent is removed, so each is tried at most once and the loop ends.
					l.Remove(a);
				}
			}
		}
		catch
		{
		}

		_logger.LogTrace("SBR_HR - Cannot find agents for poll");
		return new List<QAgent>();
	}

	public bool CanSkipOthercalls { get; }
}

/// <summary>
/// _lastAnswers maps agent id to the sequence number of that agent's last pick. _lastPos is the
/// ever-rising counter. Unseen agents enter with 0, so they are picked before any agent already
/// picked.
/// </summary>
internal class PS_SkillRouting_NextAgent : IPollStrategy
{
	private readonly ILogger _logger;
	private readonly Dictionary<int, ulong> _lastAnswers;
	private ulong _lastPos;

	public PS_SkillRouting_NextAgent(ILogger logger)
	{
		_logger = logger;
		_lastAnswers = new Dictionary<int, ulong>();
		CanSkipOthercalls = true;
	}

	public int GetMaxAgentsInPoll()
	{
		return 1;
	}

	public void Initialize(IEnumerable<QAgent> agents)
	{
		_lastAnswers.Clear();
		_lastPos = 0;
	}

	public string Name()
	{
		return "Skill Based Routing Round Robin";
	}

	public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
	{
		var l = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
		if (l.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
		{
			if (agents.Any(x => x.Agent.IsPollingFor(qc)))
			{
				return new List<QAgent>();
			}

			l = DoSelect(qc, agents, Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			if (l.Count == 0)
			{
				// ok, let's check BUSY / RELOGIN already
				if (agents.Any(x => x.AvailState == Agent.Availability.Avail))
				{
					// Avail state exists for sure, let's select more
					return l;
				}

				//otherwise, continue
				return DoSelect(qc, agents, Agent.Availability.Forward | Agent.Availability.None | Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			}
		}

		return l;
	}

	private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState c)
	{
		if (agents == null || agents.Length == 0)
		{
			return new List<QAgent>();
		}

		try
		{
			var f = agents.Where(x => (x.AvailState & mask) != 0).ToList();
			var skill = f.Min(x => x.SkillGroup);
			if (skill == null)
			{
				return new List<QAgent>();
			}

			for (var i = int.Parse(skill); i <= 5; i++)
			{
				skill = $"{i}";
				var candidates = new List<QAgent>();
				foreach (var a in f.Where(x => x.SkillGroup == skill))
				{
					if (!_lastAnswers.TryGetValue(a.AgentId, out _))
					{
						_lastAnswers.Add(a.AgentId, 0);
					}

					// Every reservable agent in the group is reserved first, so the choice is made
					// only among agents that could really be claimed.
					if (a.ReserveForPoll(qc))
					{
						candidates.Add(a);
					}
				}

				if (candidates.Count > 0)
				{
					// The lowest sequence is the agent picked longest ago, and ties go to the
					// first in array order. Example: A at 0, B at 3 and C at 1 gives A, which then
					// gets _lastPos + 1.
					var lastNotWorked = candidates.Min(x => _lastAnswers[x.AgentId]);
					var target = candidates.First(x => _lastAnswers[x.AgentId] == lastNotWorked);
					_lastAnswers[target.AgentId] = ++_lastPos;
					candidates.Remove(target);
					// The agents not chosen are released again, so only the target stays reserved.
					candidates.ForEach(x => x.Unreserve(qc));
					_logger.LogTrace("SBR_RR - agent {Number} with skill {Group} is selected for poll", target.ANumber, target.SkillGroup);
					return new List<QAgent> { target };
				}
			}
		}
		catch
		{
		}

		_logger.LogTrace("SBR_RR - Cannot find agents for poll");
		return new List<QAgent>();
	}

	public bool CanSkipOthercalls { get; }
}

/// <summary>
/// Reserves every reservable agent in the lowest skill group that has one. index.data tracks the
/// group the call is ringing.
/// </summary>
internal class PS_SkillRouting_RingAll : IPollStrategy
{
	private readonly ILogger _logger;
	private readonly int _maxAgents;

	public PS_SkillRouting_RingAll(ILogger logger, int maxAgents)
	{
		_logger = logger;
		_maxAgents = maxAgents;
	}

	public int GetMaxAgentsInPoll()
	{
		return _maxAgents;
	}

	public void Initialize(IEnumerable<QAgent> agents)
	{
	}

	public string Name()
	{
		return "Skill Based Routing RingAll";
	}

	public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
	{
		var qci = index.Clone();
		var result = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
		if (result.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
		{
			// maybe we have agents polling for this number?
			if (agents.Any(x => x.Agent.IsPollingFor(qc)))
			{
				// call has been polled to some agents, ignore this call
				return result;
			}

			// ok, let's check BUSY / RELOGIN already
			index = qci.Clone();
			result = DoSelect(qc, agents, Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			if (result.Count == 0)
			{
				// check AVAIL
				if (agents.Any(x => x.AvailState == Agent.Availability.Avail))
				{
					// Avail state exists for sure, let's select more
					return result;
				}

				index = qci; //Restore
				result = DoSelect(qc, agents, Agent.Availability.Forward | Agent.Availability.None | Agent.Availability.Busy | Agent.Availability.Logout, ref index);
			}
		}

		if (result.Count == 0)
		{
			_logger.LogTrace("{Call}: no free agents found. current skill: {Index}", qc.InCallGUID, index.data);
		}

		return result;
	}

	private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState index)
	{
		List<QAgent> result = new();
		if (agents == null || agents.Length == 0)
		{
			return result;
		}

		try
		{
			if (_logger.IsEnabled(LogLevel.Trace))
			{
				var ql = string.Join(", ", agents.Select(x => $"{x.ANumber}:{x.AvailState}"));
				_logger.LogTrace("{Call}: agents: {Data}", qc.InCallGUID, ql);
			}

			var f = agents.Where(x => (x.AvailState & mask) != 0).ToList();
			if (_logger.IsEnabled(LogLevel.Trace))
			{
				var availableAgents = string.Join(", ", f.Select(x => $"{x.ANumber}:{x.AvailState}"));
				_logger.LogTrace("{Call}: current skill:{Index}, available: {Data}", qc.InCallGUID, index.data, availableAgents);
			}

			var skill = f.Min(x => x.SkillGroup);
			if (skill is null)
			{
				return result;
			}

			if (index.data == null)
			{
				//First run, initialize with minimal skill available
				index.data = skill;
			}
			else
			{
				// upgrading?
				var previousSkill = index.data;
				// Compares the lowest available group with the remembered one. An equal or lower
				// value is adopted at once. For a higher value, the code waits while any agent
				// still polls this call. Example: remembered "1" and lowest now "2" means it waits
				// while a group-1 agent is ringing, and otherwise searches from "2".
				switch (string.CompareOrdinal(skill, previousSkill))
				{
					default:
						if (agents.Any(x => x.Agent.IsPollingFor(qc)))
						{
							// call has been polled to some agents, ignore this call
							return result;
						}

						break;
					case <= 0:
						// lower skill getting available
						_logger.LogTrace("{Call}: upgrating skill from {From} to {To}", qc.InCallGUID, previousSkill, skill);
						index.data = skill;
						break;
				}
			}

			// Stops at the first group that yields any reservation, and that group's reservable
			// agents are all included.
			for (var i = int.Parse(skill); i <= 5; i++)
			{
				skill = $"{i}";
				var l = f.Where(x => x.SkillGroup == skill);
				foreach (var a in l)
				{
					if (!a.ReserveForPoll(qc))
					{
						continue;
					}
					result.Add(a);
				}

				if (result.Count <= 0)
				{
					continue;
				}

				// Records the group actually used when it is higher than the starting one.
				if (index.data != skill)
				{
					_logger.LogTrace("downgrading skill from {Index} to {Skill}", index.data, skill);
					index.data = skill;
				}

				break;
			}

			// Here skill holds the group whose agents were reserved.
			if (result.Count > 0 && _logger.IsEnabled(LogLevel.Trace))
			{
				var qq = string.Join(",", result.Select(x => x.ANumber));
				_logger.LogTrace("{Call}: - skill {Value} is selected. Polling agents: {Data}", qc.InCallGUID, skill, qq);
			}
		}
		catch (Exception e)
		{
			// Exceptions are logged, and the result as built so far is returned.
			LogMessages.Exception(_logger, "SBR_RA.DoSelect", e);
		}

		return result;
	}

	public bool CanSkipOthercalls { get; }
}
