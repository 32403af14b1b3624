/*
 * Sets up the generic UpdateSource to read integration items from integration/integration.xml,
 * building each item with the injected factory and taking every child of the document root.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Items;
using System;
using System.Xml.Linq;

namespace ProductUpdater.Categories;

internal class IntegrationUpdateSource : UpdateSource<IntegrationUpdate>, IIntegrationUpdateSource
{
    public IntegrationUpdateSource(ILogger<IntegrationUpdateSource> log, Func<XElement, IntegrationUpdate> loadItem)
    : base(log,
           "integration",
           "integration.xml",
           loadItem,
           DefaultItemListReader)
    { }
}
