/*
 * Receptionist menu definition that extends the shared directory number model and acts as a
 * router. It covers the greeting prompt, the timeout and invalid-key fallbacks, up to one hundred
 * keypress forwards, and separate routes for office hours, out of office, breaks and holidays.
 * Validation attributes check length, number format and paths before the data is used.
 */
using ConfigurationManagementModel;
using Microsoft.AspNetCore.OData.Abstracts;
using System;

namespace XAPI.Models;

[System.Runtime.Serialization.DataContract(Name = "Receptionist")]
public record XReceptionist : XDN, IRouter
{
    public const string PropertyForwardSms = "FORWARD_SMS_TO";

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    [XAPI.Validators.ENLNumber()]
    public string? ForwardSmsTo { get; set; }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.ShortString()]
    [XAPI.Validators.NotEmptyString()]
    public string Name
    {
        get; init;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    public bool? IsRegistered
    {
        get; init;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    public IVRType? IVRType
    {
        get; init;
    }

    /// <summary>
    /// Range accepts 1 through 999, so 0 or 1000 is rejected, while a null timeout skips the check
    /// and passes.
    /// </summary>
    [System.Runtime.Serialization.DataMember()]
    [System.ComponentModel.DataAnnotations.Range(1, (ushort)999)]
    public ushort? Timeout
    {
        get; init;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.ShortString()]
    [XAPI.Serialization.ConverterIgnore()]
    public string? TimeoutForwardDN
    {
        get; init;
    }

    /// <summary>
    /// Has a setter, unlike the neighbouring init-only members, so it can be filled in after the
    /// record is built.
    /// </summary>
    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    public XPeerType? TimeoutForwardPeerType
    {
        get; set;
    }

    [System.Runtime.Serialization.DataMember()]
    public SOLLAVEX.Configuration.IVRForwardType? TimeoutForwardType
    {
        get; init;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.ShortString()]
    [XAPI.Serialization.ConverterIgnore()]
    public string? InvalidKeyForwardDN
    {
        get; init;
    }

    /// <summary>
    /// Every attribute must pass: a name within the long-string limit that is also a valid path.
    /// </summary>
    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.LongString()]
    [XAPI.Serialization.ConverterIgnore()]
    [XAPI.Validators.ValidPath()]
    public string? PromptFilename
    {
        get; init;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Validators.ShortString()]
    [XAPI.Serialization.ConverterIgnore()]
    public string? PromptSet
    {
        get; init;
    }

    [System.Runtime.Serialization.DataMember()]
    public bool? UseMSExchange
    {
        get; init;
    }

    /// <summary>
    /// MaxLength counts array entries, so 100 forwards pass and 101 fail; a null array is not
    /// checked.
    /// </summary>
    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    [System.ComponentModel.DataAnnotations.MaxLength(100)]
    public XReceptionistForward[] Forwards
    {
        get; init;
    }

    /// <summary>
    /// Each of the four routes can be set after construction and may be left null on its own.
    /// </summary>
    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    public XRoute? OfficeRoute
    {
        get; set;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    public XRoute? OutOfOfficeRoute
    {
        get; set;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    public XRoute? BreakRoute
    {
        get; set;
    }

    [System.Runtime.Serialization.DataMember()]
    [XAPI.Serialization.ConverterIgnore()]
    public XRoute? HolidaysRoute
    {
        get; set;
    }
}
