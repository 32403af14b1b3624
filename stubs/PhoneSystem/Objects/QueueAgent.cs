// Stand-in for the configuration object model: an agent of a queue (embedded in the queue).
namespace SOLLAVEX.Configuration;

public class QueueAgent : OMObject
{
    public DN DN { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The queue the agent belongs to.</summary>
    public Queue Queue => Owner as Queue;

    /// <summary>The agent's log-in state in this queue.</summary>
    public QueueStatusType QueueStatus { get => Get<QueueStatusType>(); set => Set(value); }

    public string SkillGroup { get => Get<string>(); set => Set(value); }

    public DN DNRef => DN;

    public int Priority { get => Get<int>(); set => Set(value); }
}
