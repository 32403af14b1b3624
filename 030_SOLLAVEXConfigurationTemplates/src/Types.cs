/*
 * Declares the enums shared by template loading and provisioning.
 */
using System.Xml;

namespace SOLLAVEX.Configuration.Templates;
    
    /// <summary>
    /// Unspecified is the zero value, so status fields that are never set read as Unspecified;
    /// VoipProviderTemplate copies most values only when Specified.
    /// </summary>
    public enum FieldStatusType
    {
        Unspecified,
        Specified,
        ReadOnly,
        Writable = Specified,
        Readonly = ReadOnly
    }

    public enum ProvType
    {
        LocalLan,
        RemoteExt,
        RemoteExtSipProxyMgr,
        SBC,
        LocalHTTPS,
        RPS,
        Registrar,
        RemoteSPM,
        RemoteSecure,
        Local = LocalLan,
        Secure = SBC,
        GenericSIPDevice = LocalLan,
        Rps = RemoteExt
    }

    public enum FileFormat
    {
        Undefined,
        Xml,
        INI,
        XML = Xml
    }

    public enum TemplateType
    {
        Preferred,
        Supported,
        Dedicated,
        ThirdParty,
        /// <summary>
        /// Providers marked Deleted still load, but a country whose providers are all Deleted is
        /// left out of GetVoipProviderCountries.
        /// </summary>
        Deleted,
        Unknown,
        deleted = Deleted,
    }

    public enum DeviceType
    {
        Fxs,
        Dect
    }

    public enum BLFType
    {
        BLF,
        SpeedDial, 
        CustomSpeedDial,
        SharedParking,
        QueueLogin,
        ProfileStatus,
        Line,
        None,
        AgentConsole,
        CallPark,
        CallPressure,
        Conference,
        DND,
        Forward,
        Paging,
        PickUp,
        Presence,
        Profile,
        Queue,
        RingGroup,
    }
    
    public enum XferTypeEnum
    {
        BXfer,
        AttXfer
    }

    internal enum TCType
    {
        Text,
        If,
        Else
    }
