/*
 * Agent selection for polls: Select picks agents for a call from a candidate array, and keeps
 * per-call strategy state through the ref parameter. The strategy also reports its maximum number
 * of agents per poll and its name.
 */
using System.Collections.Generic;

namespace _BRIVOLIA.QueueManager.PollStrategies
{
    public interface IPollStrategy
    {
        bool CanSkipOthercalls { get; }

        int GetMaxAgentsInPoll();

        /// <summary>
        /// Tester calls this to restart processing when all the calls are finished
        /// </summary>
        void Initialize(IEnumerable<QAgent> agents);

        string Name();

        List<QAgent> Select(QCall qc, QAgent[] agents, ref StrategyQCState index);
    }
}
