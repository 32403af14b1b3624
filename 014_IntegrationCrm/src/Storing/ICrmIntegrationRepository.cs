/*
 * The store of integration configurations (one phone-system parameter each), with notifications
 * when one is changed or removed.
 */
using System;
using System.Collections.Generic;

namespace Integration.Crm.Storing
{
    public interface ICrmIntegrationRepository
    {
        event EventHandler<CrmIntegrationConfigurationEventArgs> Updated;
        event EventHandler<CrmIntegrationConfigurationEventArgs> Deleted;

        CrmIntegrationConfiguration GetSelected();
        CrmIntegrationConfiguration Find(string id);
        bool Remove(CrmIntegrationConfiguration crmIntegration);
        bool Remove(string id);
        void Save(CrmIntegrationConfiguration crmIntegration);
        IEnumerable<CrmIntegrationConfiguration> GetAll();
    }
}
