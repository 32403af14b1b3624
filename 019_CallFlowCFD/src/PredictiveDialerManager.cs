/*
 * Decides whether an outbound dialer should place another call, based on the agents of one queue.
 * HasToMakeCall looks up the queue and counts its active connections. It also counts the agents
 * that are logged in both as queue members and by the extension's effective status, and how many
 * of those have no active call.
 */
using System;
using SOLLAVEX.Configuration;

namespace CallFlow.CFD
{
    public class PredictiveDialerManager
    {
        /// <summary>
        /// An unregistered extension never counts. A forced queue status from the active override
        /// profile, or otherwise from the current profile, replaces the extension's own status
        /// unless it is -1. Any exception while reading the profiles is swallowed, and the
        /// extension's own status is used.
        /// </summary>
        private static bool IsExtensionLoggedInToQueue(Extension ext)
        {
            if (!ext.IsRegistered)
            {
                return false;
            }

            QueueStatusType queueStatus = ext.QueueStatus;

            try
            {
                int forceQueueStatus = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride.ForceQueueStatus : ext.CurrentProfile.ForceQueueStatus;

                if (forceQueueStatus != -1)
                {
                    queueStatus = (QueueStatusType)forceQueueStatus;
                }
            }
            catch
            {
            }

            return queueStatus == QueueStatusType.LoggedIn;
        }

        /// <summary>
        /// Stored as object and cast to dynamic at the call site, so the lookup is late-bound.
        /// </summary>
        private readonly object ps;
        private readonly string queueExtension;
        private readonly bool isOptimizedForAgents;

        [Obsolete("Use PredictiveDialerManager(dynamic ps, string queueExtension, bool isOptimizedForAgents)")]
        public PredictiveDialerManager(string queueExtension, bool isOptimizedForAgents)
        {
            this.ps = PhoneSystem.Root;
            this.queueExtension = queueExtension;
            this.isOptimizedForAgents = isOptimizedForAgents;
        }

        public PredictiveDialerManager(dynamic ps, string queueExtension, bool isOptimizedForAgents)
        {
            this.ps = ps;
            this.queueExtension = queueExtension;
            this.isOptimizedForAgents = isOptimizedForAgents;
        }

        public bool HasToMakeCall()
        {
            int numLoggedIn = 0;
            int numAgentsReady = 0;
            int numOccupiedLines = 0;

            using (DN queue = ((dynamic)ps).GetDNByNumber(queueExtension))
            {
                // A number that returns no object also ends here, since null is not a Queue.
                if (queue is Queue == false)
                {
                    throw new Exception(string.Format("Queue '{0}' could not be found.", queueExtension));
                }

                numOccupiedLines = queue.GetActiveConnections().Length;

                foreach (QueueAgent qa in ((Queue)queue).QueueAgents)
                {
                    Extension ext = qa.DN as Extension;

                    if (ext != null && qa.QueueStatus == QueueStatusType.LoggedIn && IsExtensionLoggedInToQueue(ext))
                    {
                        numLoggedIn++;

                        if (ext.GetActiveConnections().Length == 0)
                        {
                            numAgentsReady++;
                        }
                    }
                }
            }

            // Agent-optimized mode calls when any agent is idle, or when occupied lines are fewer
            // than a tenth of the logged-in agents using integer division. For example, 25 logged
            // in with 1 busy line gives 1 < 2, so it calls. The other mode calls only while idle
            // agents outnumber occupied lines.
            if (isOptimizedForAgents)
            {
                return numAgentsReady > 0 || numOccupiedLines < numLoggedIn / 10;
            }
            else
            {
                return numAgentsReady > numOccupiedLines;
            }
        }
    }
}
