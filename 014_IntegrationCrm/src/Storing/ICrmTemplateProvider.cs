/*
 * The store of CRM templates (XML files), looked up by name or by country and name.
 */
using System.Collections.Generic;
using Integration.Crm.Engine;

namespace Integration.Crm.Storing
{
    public interface ICrmTemplateProvider
    {
        List<CrmIntegrationTemplate> GetAll();
        CrmIntegrationTemplate GetByCountryAndName(string country, string name);
        CrmIntegrationTemplate GetByName(string name);
        bool Delete(string name);
        void Save(CrmIntegrationTemplate crmTemplate);
    }
}
