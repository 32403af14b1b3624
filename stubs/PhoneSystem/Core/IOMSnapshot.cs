// Stand-in for the configuration object model: the common face of every configuration object
// (a snapshot of one stored record, saved back with Save).
namespace SOLLAVEX.Configuration;

public interface IOMSnapshot : IOMStorable
{
    /// <summary>Record id in the configuration store; 0 until the object is first saved.</summary>
    int ID { get; }

    void Delete();

    object Clone();
}
