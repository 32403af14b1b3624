/*
 * The current processor of one integration with the configuration and template it was built
 * from; Processor is null once the configuration or its template is gone.
 */
using Integration.Crm.Engine;

namespace Integration.Crm.Storing
{
    public interface ICrmProcessorWrapper
    {
        ICrmProcessor? Processor { get; }
        CrmIntegrationConfiguration? Configuration { get; }
        CrmIntegrationTemplate? Template { get; }
    }

    /// <summary>
    /// Builds the wrapper of one integration id; onDispose is called with the id when the wrapper
    /// drops out.
    /// </summary>
    public delegate ICrmProcessorWrapper CrmProcessorWrapperFactory(string identifier, Action<string> onDispose);
}
