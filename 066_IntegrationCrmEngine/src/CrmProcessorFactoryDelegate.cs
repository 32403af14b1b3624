/*
 * Builds a processor for a template and its options storage.
 */
namespace Integration.Crm.Engine
{
    public delegate ICrmProcessor CrmProcessorFactoryDelegate(CrmIntegrationTemplate template, IOptionsStorage optionsStorage);
}
