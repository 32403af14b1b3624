/*
 * A trunk (provider, gateway or bridge) template as the trunk editor lists it: its name, description, countries and tags, which editors it offers, its default ports and its messaging settings.
 */
using SOLLAVEX.Configuration.Templates;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "TrunkTemplate")]
public class XTrunkTemplate : XTemplate
{
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public string Url { get; set; }

    [DataMember]
    public string[] Tags { get; set; }

    [DataMember]
    public string[] Countries { get; set; }

    [DataMember]
    public TemplateType TemplateType { get; set; }

    [DataMember]
    public XTrunkEditorType[] Editors { get; set; }

    [DataMember]
    public bool AddAllowed { get; set; }

    [DataMember]
    public int? DefaultRegistrarPort { get; set; }

    [DataMember]
    public int? DefaultProxyPort { get; set; }

    [DataMember]
    public XTrunkMessagingTemplate MessagingTemplate { get; set; }
}
