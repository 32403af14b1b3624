/*
 * Registry of queues and agents: each is created from its configuration object, looked up by
 * unique id, listed, counted and removed, and the whole registry can be cleaned up.
 */
using _BRIVOLIA.QueueManager.Misc;
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager;

public interface IGlobals
{
    void RemoveQueue(int q_uid);
    void Cleanup();
    Agent Agent(int uid);
    void RemoveAgent(int ag_uid);
    Agent CreateAgent(DN agdn);
    CallsQ CreateQueue(Queue qcfg);
    List<CallsQ> GetAllQueues();
    List<Agent> GetAllAgents();
    int GetQueueCount();
    CallsQ Queue(int uid);
}
