// Stand-in for the configuration object model: what an inbound rule matches on.
namespace SOLLAVEX.Configuration;

public enum RuleConditionType
{
    Any,
    /// <summary>The number the call was made to (DID).</summary>
    DID,
    /// <summary>The caller's number.</summary>
    CID,
    /// <summary>The number the call was made to is in the rule's range (Data).</summary>
    DestinationMatchesRange,
    rtAlways,
    NoAnswer,
    NoAnswerRouting,
    NotRegistered,
    NoCallerId,
    InboundData,
    ExceptionProfile,
    ConnectingCall,
    Busy,
    /// <summary>The call is connected to an extension given by the call (the web-meeting bridge).</summary>
    ConnectToExtension,
    CalledVia,
    Number,
    NumberDialed,
    OutCall,
    /// <summary>Calls no other rule of the line matched: the catch-all rule kept last.</summary>
    Others,
    Unconditional = rtAlways,
    CallerId = CID,
    caller_id = CID,
    SMS = 100,
    NumberDialled = DID,
    DIDValue = DID,
    /// <summary>No condition: the catch-all rule.</summary>
    Undefined = Any,
    // name of another revision (025)
    Anytime = Any,
    CallerID = CID,
    // names of another revision (062)
    AsIs = Number,
    RuleRegisterAsCallerIdCondition = CID,
    RuleRouteOnNumberCondition = Number,
    ALL = Others,
}
