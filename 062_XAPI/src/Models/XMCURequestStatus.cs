/*
 * Reports an MCU request's id, operation, state, error text and expiry; unlike the settings
 * records, it is a mutable class with settable properties.
 */
using System.Runtime.Serialization;
using XAPI.Services.MCU;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "MCURequestStatus")]
public class XMCURequestStatus
{
    [DataMember]
    [LongString]
    public string? McuId { get; set; }

    [DataMember]
    public McuOperation? Operation { get; set; }

    [DataMember]
    public McuReqState? State { get; set; }

    [DataMember]
    public string? ErrorMessage { get; set; }

    [DataMember]
    public DateTimeOffset? RequestExpiration { get; set; }
};
