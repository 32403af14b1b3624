/*
 * A country from the country directory: its name, continent, dialing codes, voicemail number, ERP
 * codes, downloads and STUN servers and web meeting zone. The name is the key.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "Country")]
public class XCountry
{
    [Key]
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Continent { get; set; }

    [DataMember]
    public string VoicemailNo { get; set; }

    [DataMember]
    public string ExitCode { get; set; }

    [DataMember]
    public string CountryCode { get; set; }

    [DataMember]
    public string[] CountryCodes { get; set; }

    [DataMember]
    public string DownloadUrl { get; set; }

    [DataMember]
    public string StunServer { get; set; }

    [DataMember]
    public string ErpCode { get; set; }

    [DataMember]
    public string ParentErpCode { get; set; }

    [DataMember]
    public string WebMeetingZone { get; set; }
}
