// Stand-in for the configuration object model: a call queue and its agents.
namespace SOLLAVEX.Configuration;

public class Queue : DN
{
    public string Name { get => Get<string>(); set => Set(value); }

    /// <summary>Prompt played to callers when they enter the queue.</summary>
    public string IntroFile { get => Get<string>(); set => Set(value); }

    /// <summary>Prompt (music) played to callers while they wait.</summary>
    public string OnHoldFile { get => Get<string>(); set => Set(value); }

    /// <summary>Where a call goes when no agent answers (kept in the queue).</summary>
    public Destination ForwardNoAnswer => GetChild<Destination>();

    /// <summary>Seconds an agent's phone rings.</summary>
    public ushort RingTimeout { get => Get<ushort>(); set => Set(value); }

    public QueueAgent[] QueueAgents { get => GetChildren<QueueAgent>(); set => SetChildren(value); }

    public PollingStrategyType PollingStrategy { get => Get<PollingStrategyType>(); set => Set(value); }

    /// <summary>Play the intro prompt to callers entering the queue.</summary>
    public bool EnableIntro { get => Get<bool>(); set => Set(value); }

    public bool AnnounceQueuePosition { get => Get<bool>(); set => Set(value); }

    /// <summary>Seconds between announcements of the caller's position.</summary>
    public ushort AnnouncementInterval { get => Get<ushort>(); set => Set(value); }

    /// <summary>Longest time (seconds) a caller stays in the queue.</summary>
    public ushort MasterTimeout { get => Get<ushort>(); set => Set(value); }

    /// <summary>The managers of the queue (each names its DN).</summary>
    public QueueManager[] QueueManagers { get => GetChildren<QueueManager>(); set => SetChildren(value); }


    /// <summary>The agents (another revision's name of QueueAgents).</summary>
    public QueueAgent[] QueueAgentsSet => QueueAgents;

    /// <summary>A new agent of the queue, kept in it at its Save.</summary>
    public QueueAgent CreateAgent(DN dn)
    {
        QueueAgents = [.. QueueAgents, new QueueAgent { DN = dn }];
        return QueueAgents[^1];
    }

    /// <summary>A new manager of the queue, kept in it at its Save.</summary>
    public QueueManager CreateManager(DN dn)
    {
        QueueManagers = [.. QueueManagers, new QueueManager { DN = dn }];
        return QueueManagers[^1];
    }
}
