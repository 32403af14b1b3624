/*
 * Offers a waiting call to one agent at a time. It picks the agent with the least total talk time
 * who has not yet been tried for this call. The call state's set records tried agents and is
 * cleared once none is left, so the next round starts over. In never-busy queues, a failed pass
 * widens step by step to wired and rest states, and then to redirect.
 */
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager.PollStrategies;

internal class PS_LeastTalk : IPollStrategy
{
    private ILogger logger;

    public PS_LeastTalk(ILogger logger)
    {
        this.logger = logger;
        CanSkipOthercalls = true;
    }

    public void Initialize(IEnumerable<QAgent> agents)
    {
    }

    public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
    {
        // Clone copies the set, so each fallback restarts from the state before the first pass and
        // undoes the clear that a failed pass makes.
        StrategyQCState tmp_state = index.Clone();
        var sel = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
        if (sel.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
        {
            // If any agent is still being polled for this call, it waits for that poll instead of
            // widening the search.
            if (agents.Any(x => x.Agent.IsPollingFor(qc)))
            {
                return [];
            }
            index = tmp_state.Clone();
            sel = DoSelect(qc, agents, Agent.Availability.Wired | Agent.Availability.Rest, ref index);
            if (sel.Count == 0)
            {
                // Redirect-state agents are tried only when no agent is in the plain available
                // state.
                if (agents.Any(x => x.AvailState == Agent.Availability.Avail))
                {
                    return sel;
                }
                index = tmp_state;
                return DoSelect(qc, agents, Agent.Availability.Wired | Agent.Availability.Rest | Agent.Availability.Redirect, ref index);
            }
        }
        return sel;
    }

    private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState index)
    {
        List<QAgent> sel = [];
        // Agents with equal TotalTalkTime keep their array order, since OrderBy is stable.
        foreach (QAgent? agent in agents.OrderBy(qa => qa.TotalTalkTime))
        {
            if ((agent.AvailState & mask) != 0)
            {
                if (index.set.Contains(agent.AgentId))
                {
                    logger.LogTrace("LeastTalk check: agent {Agent} has been polled for this call already, TT = {Value}",
                        agent, agent.TotalTalkTime);
                    continue;
                }
                if (agent.ReserveForPoll(qc))
                {
                    logger.LogTrace("LeastTalk check: agent {Agent} is selected, TT = {Value}",
                        agent, agent.TotalTalkTime);
                    sel.Add(agent);
                    index.set.Add(agent.AgentId);
                    // Returns after the first reservation, which matches GetMaxAgentsInPoll
                    // returning 1.
                    return sel;
                }
                continue;
            }
            logger.LogTrace("LeastTalk check: agent {Agent} is not available, TT = {Value}", agent, agent.TotalTalkTime);
        }
        index.set.Clear();
        return sel;
    }

    public int GetMaxAgentsInPoll() => 1;

    public string Name() => "Least Talk";

    public bool CanSkipOthercalls { get; }
}
