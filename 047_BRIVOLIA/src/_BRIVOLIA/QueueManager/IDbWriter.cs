/*
 * Database logging: agent log-in and log-out per queue, polling call records with the queue DN,
 * and queue call records.
 */
using _BRIVOLIA.QueueManager.Misc;

namespace _BRIVOLIA.QueueManager
{
    public interface IDbWriter
    {
        void AgentLogInfo(string qnum, string ag_num, bool is_in);

        void PollingCallInfo(PollCallRecord info, string QDN);

        void QueueCallInfo(Record info);
    }
}
