/*
 * Reads a CRM template's installed version from the Version attribute of its Crm root element.
 */
using System.IO;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using ProductUpdater.Services;

namespace ProductUpdater.Items;

internal sealed class CrmUpdate : Update
{
	public CrmUpdate(ILogger<CrmUpdate> log, XElement element) : base(log, element)
	{
	}

	public override void ReadLocalVersion(string baseDir, string? category, IUpdateHandler updateService)
	{
		// A null category keeps the category the item already has.
		if (category != null)
		{
			Category = category;
		}

		string crmTemplateFile = LocalTarget(baseDir);
		// A missing file leaves LocalVersion unset.
		if (!File.Exists(crmTemplateFile))
			return;

		XDocument crm = XDocument.Load(crmTemplateFile);
		// Throws if the root is not Crm or the attribute is missing.
		LocalVersion = crm.Element("Crm")!.Attribute("Version")!.Value;
	}
}
