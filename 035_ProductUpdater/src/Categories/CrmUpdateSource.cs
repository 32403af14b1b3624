/*
 * Sets up the generic UpdateSource for category "crm" with list file "crmtemplate.xml" and the
 * default list reader; the injected factory turns each list element into a CrmUpdate.
 */
using System.Xml.Linq;
using ProductUpdater.Items;
using Microsoft.Extensions.Logging;

namespace ProductUpdater.Categories;

internal class CrmUpdateSource : UpdateSource<CrmUpdate>, ICrmUpdateSource
{
    public CrmUpdateSource(ILogger<CrmUpdateSource> log, System.Func<XElement, CrmUpdate> loadItem)
        : base(log, "crm", "crmtemplate.xml", loadItem, DefaultItemListReader)
    {
    }
}
