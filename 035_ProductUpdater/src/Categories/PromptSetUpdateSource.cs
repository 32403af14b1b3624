/*
 * Sets up the generic UpdateSource to read prompt set items from promptsets/promptsets.xml,
 * creating each item with the injected factory and taking every child of the document root.
 */
using Microsoft.Extensions.Logging;
using ProductUpdater.Items;
using System;
using System.Xml.Linq;

namespace ProductUpdater.Categories;

internal class PromptSetUpdateSource : UpdateSource<PromptSetUpdate>, IPromptSetUpdateSource
{
    public PromptSetUpdateSource(ILogger<PromptSetUpdateSource> log, Func<XElement, PromptSetUpdate> loadItem)
        : base(log,
               "promptsets",
               "promptsets.xml",
               loadItem,
               DefaultItemListReader)
    { }
}
