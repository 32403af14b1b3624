/*
 * Offers a call to agents in fixed array order, up to a set number at a time, and resumes where
 * the previous poll for this call stopped. The start position is kept in the call state's index
 * and wraps around the array. In never-busy queues, a failed pass over available agents is retried
 * over wired, redirect and rest states. This retry is skipped while some agent is still being
 * polled for this call.
 */
using System;
using _BRIVOLIA.QueueManager.QmInterfaces;

namespace _BRIVOLIA.QueueManager.PollStrategies;

internal class PS_HuntOrdered : IPollStrategy
{
    private readonly int _max_agents;
    public PS_HuntOrdered(int max)
    {
        _max_agents = max;
    }

    public void Initialize(IEnumerable<QAgent> agents)
    {
    }

    public List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index)
    {
        StrategyQCState tmp_state = index.Clone();
        var sel = DoSelect(qc, agents, Agent.Availability.Avail, ref index);
        if (sel.Count == 0 && qc.OwnerQueue.AvailabilityMode == AgentAvailabilityMode.NeverBusy)
        {
            if (agents.Any(x => x.Agent.IsPollingFor(qc)))
            {
                return [];
            }
            // Restores the start position from before the failed pass, which had moved it on by
            // one.
            index = tmp_state;
            return DoSelect(qc, agents, Agent.Availability.Wired | Agent.Availability.Redirect | Agent.Availability.Rest, ref index);
        }
        return sel;
    }

    private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState index)
    {
        List<QAgent> selected = [];
        int len = agents.Length;
        if (len < 1)
        {
            return selected;
        }
        try
        {
            var qa_array = agents.ToArray();
            // Scans from the saved position to the end, then from the start up to that position,
            // so each agent is checked once per pass.
            for (int i = index.index; i < len; i++)
            {
                if (i >= qa_array.Length)
                {
                    index.index = i;
                    break;
                }
                var agent = qa_array[i];
                if (((agent.AvailState & mask) != 0) && agent.Agent.Reserve(qc))
                {
                    selected.Add(agent);
                    if (selected.Count >= _max_agents)
                    {
                        // Example: with four agents, start 2 and one agent per poll, reserving
                        // agent 3 makes the next poll start at 0.
                        index.index = (i + 1) % len;
                        return selected;
                    }
                }
            }
            for (int i = 0; i < index.index; i++)
            {
                if (i >= qa_array.Length)
                {
                    break;
                }
                var agent = qa_array[i];
                if (((agent.AvailState & mask) != 0) && agent.Agent.Reserve(qc))
                {
                    selected.Add(agent);
                    if (selected.Count >= _max_agents)
                    {
                        index.index = (i + 1) % len;
                        return selected;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        // When the selection is not full, the start still moves on by one (for example from 2 to
        // 3), so the next poll begins at a different agent.
        index.index = (index.index + 1) % len;
        return selected;
    }

    public int GetMaxAgentsInPoll() => _max_agents;

    public string Name() => $"Hunt Ordered ({_max_agents})";
    public bool CanSkipOthercalls { get => _max_agents == 1; }
}
