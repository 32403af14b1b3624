// Stand-in for the configuration object model: a call queue and its agents.
namespace SOLLAVEX.Configuration;

public class Queue : DN
{
    /// <summary>Seconds an agent's phone rings.</summary>
    public int RingTimeout { get => Get<int>(); set => Set(value); }

    public QueueAgent[] QueueAgents { get => GetChildren<QueueAgent>(); set => SetChildren(value); }
}
