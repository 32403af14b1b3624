/*
 * Per-call poll state: a rotation index, a set of already-tried agent IDs and optional text. Clone
 * copies the set, which a plain struct copy would share.
 */
namespace _BRIVOLIA.QueueManager;

public struct StrategyQCState
{
    public int index;
    public HashSet<int> set;
    public string? data;
    public HashSet<int> Set => set;

    public StrategyQCState()
    {
        data = null;
        index = 0;
        set = new HashSet<int>();
    }

    public StrategyQCState Clone()
    {
        return new StrategyQCState { index = index, set = new HashSet<int>(set), data = data };
    }
};
