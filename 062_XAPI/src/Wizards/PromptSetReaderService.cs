/*
 * Lists voice prompt sets from the phone system, not the tenant, and turns each into an API model.
 * The set's prompts are mapped here by file name, transcription and ID. The resulting partial
 * model goes with the set to the converter for the remaining fields.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Serialization;

namespace XAPI.Wizards;

internal class PromptSetReaderService : IReaderService<PromptSet, XPromptSet>
{
    public PromptSetReaderService(
        IPhoneSystem phoneSystem,
        IModelConverter<PromptSet, XPromptSet> converter)
    {
        _phoneSystem = phoneSystem;
        _converter = converter;
    }

    public IEnumerable<XPromptSet> Get(ODataQueryOptions<XPromptSet> queryOptions)
    {
        return _phoneSystem.GetPromptSets().Select(promptSet => ToXAPI(promptSet));
    }

    public XPromptSet ToXAPI(PromptSet promptSet, SelectExpandClause? selectExpand = null)
    {
        return _converter.ToXAPI(
            new XPromptSet
            {
                Prompts = promptSet.Prompts.Select(ToXAPI).ToArray(),
            }, promptSet);
    }

    private XPrompt ToXAPI(Prompt prompt)
    {
        return new XPrompt
        {
            Filename = prompt.Filename,
            Transcription = prompt.Transcription,
            Id = prompt.ID.ToString(),
        };
    }
    
    readonly IPhoneSystem _phoneSystem;
    readonly IModelConverter<PromptSet, XPromptSet> _converter;
}
