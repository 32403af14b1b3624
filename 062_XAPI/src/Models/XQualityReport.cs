/*
 * Combines a call's overall quality figures (summary code, score, MOS and transcoding flag) with
 * an XQualityParty record for each side of the call.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "QualityReport")]
public class XQualityReport
{
    [DataMember(Name = "Summary")]
    public int? Summary { get; set; }

    [DataMember(Name = "OverallScore")]
    public int? OverallScore { get; set; }

    [DataMember(Name = "MOS")]
    public float? MOS { get; set; }

    [DataMember(Name = "Transcoding")]
    public bool? Transcoding { get; set; }

    [DataMember(Name = "Party1")]
    public XQualityParty Party1 { get; set; }

    [DataMember(Name = "Party2")]
    public XQualityParty Party2 { get; set; }

}
