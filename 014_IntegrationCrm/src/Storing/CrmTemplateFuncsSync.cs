/*
 * Aligns a configuration's variables with a template's parameters while keeping existing values.
 * Parameters missing from the choices get the template default or an empty string, and choices the
 * template lacks are removed. Example: template A and B with B defaulting to x, choices A=1 and
 * C=2, gives A=1 and B=x.
 */
using Integration.Crm.Engine;
using System.Collections.Generic;
using System.Linq;

namespace Integration.Crm.Storing
{
    public static class CrmTemplateFuncsSync
    {
        public static void SyncConfigurationWithTemplate(CrmIntegrationConfiguration dest, CrmIntegrationTemplate src)
        {
            dest.TemplateName = src.Name;
            dest.TemplateCountry = src.Country;

            foreach (var param in src.Parameters)
            {
                if (!dest.VariableChoices.ContainsKey(param.Name))
                {
                    dest.VariableChoices[param.Name] = param.Default ?? string.Empty;
                }
            }
            var protocolParams = new HashSet<string>(src.Parameters.Select(x => x.Name));
            // The keys are copied first because removing entries while enumerating the
            // dictionary's keys would throw.
            var choiceParams = dest.VariableChoices.Keys.ToList();
            foreach (var param in choiceParams)
            {
                if (!protocolParams.Contains(param))
                {
                    dest.VariableChoices.Remove(param);
                }
            }
        }
    }
}
