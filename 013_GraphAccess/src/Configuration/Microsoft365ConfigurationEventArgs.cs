/*
 * Carries the configuration that was reloaded after the OFFICE365_CONFIG parameter changed.
 */
namespace Graph.Access.Configuration;

public class Microsoft365ConfigurationEventArgs(Microsoft365Configuration configuration) : EventArgs
{
    public Microsoft365Configuration Configuration { get; } = configuration;
}
