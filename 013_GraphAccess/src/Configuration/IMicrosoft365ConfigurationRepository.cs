/*
 * Reads, writes and broadcasts changes to the cloud-suite configuration, offering both a cached
 * read and a fresh read.
 */
namespace Graph.Access.Configuration;

public interface IMicrosoft365ConfigurationRepository
{
    event EventHandler<Microsoft365ConfigurationEventArgs>? Updated;
    event EventHandler<EventArgs>? ResetCache;
    void NotifyConfig();
    void NotifyCache();
    Microsoft365Configuration ReadConfig();
    Microsoft365Configuration ReadFreshConfig();
    (string old, string updated) WriteConfig(Microsoft365Configuration config);
}
