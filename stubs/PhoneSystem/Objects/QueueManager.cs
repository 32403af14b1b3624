// Stand-in for the configuration object model: a manager of a queue (kept in the queue).
namespace SOLLAVEX.Configuration;

public class QueueManager : OMObject
{
    public DN DN { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The queue the manager belongs to.</summary>
    public Queue Queue => Owner as Queue;

    public DN DNRef => DN;
}
