/*
 * Holds one dial code string per phone feature. No member is Required, so each code may be left
 * null in a payload.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "DialCodeSettings")]
public class XDialCodeSettings
{
    /// <summary>
    /// All codes carry ShortString and DialCode, and all but DialCodeIntercom and DialCodeOutOffice
    /// also carry NotEmptyString.
    /// </summary>
    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodePark { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeUnpark { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodePickup { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeProfileStatus { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeVMail { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeLoggedInQueue { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeLoggedOutQueue { get; set; }

    /// <summary>
    /// DialCodeIntercom has no NotEmptyString attribute, unlike most codes here.
    /// </summary>
    [DataMember]
    [ShortString]
    [DialCode]
    public string? DialCodeIntercom { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeBillingCode { get; set; }

    /// <summary>
    /// DialCodeOutOffice also has no NotEmptyString, which matches DialCodeIntercom.
    /// </summary>
    [DataMember]
    [ShortString]
    [DialCode]
    public string? DialCodeOutOffice { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeHideCallerID { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeHotdesking { get; set; }

    [DataMember]
    [ShortString]
    [DialCode]
    [NotEmptyString]
    public string? DialCodeHotelAccess { get; set; }

}
