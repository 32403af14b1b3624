// Stand-in for the configuration object model: a configuration object that can be written back
// to the store (every OMObject is one).
namespace SOLLAVEX.Configuration;

public interface IOMStorable
{
    void Save();
}
