// Stand-in for the configuration object model: a configuration object that can be deleted from
// the store.
namespace SOLLAVEX.Configuration;

public interface IOMRemovable
{
    void Delete();
}
