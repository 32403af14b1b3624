/*
 * Hands out the processor wrapper of an integration, by id or configuration; Default is the
 * integration the phone system uses for its lookups.
 */
namespace Integration.Crm.Storing
{
    public interface ICrmProcessorFactory
    {
        ICrmProcessorWrapper Default { get; }
        ICrmProcessorWrapper Get(string crmIntegrationId);
        ICrmProcessorWrapper Get(CrmIntegrationConfiguration crmIntegration);
    }
}
