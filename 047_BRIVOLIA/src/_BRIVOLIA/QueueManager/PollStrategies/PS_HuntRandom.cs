/*
 * Offers a call to up to a set number of agents chosen at random. Only agents whose state matches
 * and who accept a poll reservation are candidates. In never-busy queues, a failed pass over
 * available agents is retried over wired, redirect and rest states, unless an agent is still being
 * polled for this call.
 */
using System;

namespace _BRIVOLIA.QueueManager.PollStrategies;

internal class PS_HuntRandom : IPollStrategy
{
    private readonly int _max_sel;
    public PS_HuntRandom(int max)
    {
        _max_sel = max;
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
            index = tmp_state;
            return DoSelect(qc, agents, Agent.Availability.Wired | Agent.Availability.Redirect | Agent.Availability.Rest, ref index);
        }
        return sel;
    }

    private List<QAgent> DoSelect(QCall qc, QAgent[] agents, Agent.Availability mask, ref StrategyQCState index)
    {
        List<QAgent> res = [];
        try
        {

            // Reserves every matching agent first, then keeps a random subset of them.
            List<QAgent> available_agents = agents.Where(qa => (qa.AvailState & mask) != 0 && qa.ReserveForPoll(qc)).ToList();
            for (int i = 0; i < _max_sel && available_agents.Count > 0; i++)
            {
                // Each pick is removed from the list, so no agent is chosen twice.
                int idx = Random.Shared.Next(available_agents.Count);
                res.Add(available_agents[idx]);
                available_agents.RemoveAt(idx);
            }

            // Example: with five reserved and two wanted, two are picked and the other three are
            // released.
            available_agents.ForEach(qa => qa.Unreserve(qc));
        }
        catch (InvalidOperationException) { }
        return res;
    }

    public int GetMaxAgentsInPoll() => _max_sel;

    public string Name() => $"Hunt Random ({_max_sel})";
    public bool CanSkipOthercalls { get => _max_sel == 1; }
}
