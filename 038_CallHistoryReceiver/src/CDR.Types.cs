/*
 * Declares the codes the collector uses to describe calls: forward causes, end statuses, call
 * types, failure codes, forwarding cases and creation reasons. It also declares a parser factory
 * delegate and the interface for CDR writers. The enums carry explicit values, so stored or logged
 * numbers keep their meaning if members are reordered.
 */
using Autofac.Builder;

namespace CallHistoryReceiver
{
    /// <summary>
    /// FwdCause uses the same names and values 0 to 8 as the first part of FwdCase, which adds
    /// cases 9 to 13. Converting between them by value only works within that shared range.
    /// </summary>
    internal enum FwdCause
    {
        Unknown           = 0,
        OnNoAnswer        = 1,
        OnBusy            = 2,
        OnNotRegistered   = 3,
        Unconditional     = 4,
        ByCallerID        = 5,
        ByDestinationID   = 6,
        OnTransferToBusy  = 7,
        Deflected         = 8,
        // The routing point has not been forwarded.
        NotForwarded      = -1
    }
    
    internal enum EndStatus
    {
        Normal = 0,
        Cancelled = 1,
        Failed = 2,
        Forwarded = 3,
        Replaced = 4
    }
    
    public enum CallType
    {
        Unknown  = 0,
        Missed   = 1,
        Incoming = 2,
        Outgoing = 3
    }

    /// <summary>
    /// Codes run without gaps from 0 to 42; a new code should take the next number so existing ones
    /// stay unchanged.
    /// </summary>
    public enum FailCode
    {
        Ok                               = 0,
        ServiceCallOk                    = 1,
        CallerNotFound                   = 2,
        CallerDisabled                   = 3,
        CallerForbidden                  = 4,
        CallerBlacklisted                = 5,
        LicenseLimit                     = 6,
        SrcLineBusy                      = 7,
        TargetNotFound                   = 8,
        TerminatedByRule                 = 9,
        FeatureDisabled                  = 10,
        ForwardingLoop                   = 11,
        TargetBusy                       = 12,
        NoAnswerTimeout                  = 13,
        UserTerminated                   = 14,
        NotAvailable                     = 15,
        NotRegistered                    = 16,
        NoRouteExists                    = 17,
        Cancelled                        = 18,
        Redirected                       = 19,
        ServerError                      = 20,
        RouteBusy                        = 21,
        RouteNotFound                    = 22,
        RouteDisabled                    = 23,
        NotSpecified                     = 24,
        TargetDisabled                   = 25,
        ExternalCallDisabled             = 26,
        PINProtected                     = 27,
        ForwardEndsCall                  = 28,
        PickupOfConnectedLeg             = 29,
        FwdFailedNoOutboundRule          = 30,
        ExternalCallForbiddenNow         = 31,
        ExternalCallDirectionForbidden   = 32,
        InvalidDialCode                  = 33,
        Pickedup                         = 34,
        Taken                            = 35,
        Diverted                         = 36,
        DivertRejected                   = 37,
        DivertFailed                     = 38,
        Transferred                      = 39,
        Delivered                        = 40,
        AttTransferred                   = 41,
        AttTransfer                      = 42,
        // Names of Ok used by the call objects.
        NoError                          = Ok,
        NoFail                           = Ok
    }

    public enum FwdCase
    {
        Unknown           = 0,
        OnNoAnswer        = 1,
        OnBusy            = 2,
        OnNotRegistered   = 3,
        Unconditional     = 4,
        ByCallerID        = 5,
        ByDestinationID   = 6,
        OnTransferToBusy  = 7,
        Deflected         = 8,
        OnOutOfOffice     = 9,
        OnBreakTime       = 10,
        OnHoliday         = 11,
        OnOfficeTime      = 12,
        OnNoDestinations  = 13
    }
    
    /// <summary>
    /// CFPFactory lets callers obtain an ICallFlowParser by invoking a delegate rather than taking
    /// one in a constructor.
    /// </summary>
    public delegate ICallFlowParser CFPFactory();
    
    public enum CreateReason
    {
        /// <summary>
        /// Invalid is 0, so a default-initialized CreateReason reads as Invalid.
        /// </summary>
        Invalid        = 0,
        CallInit       = 1,
        Route          = 2,
        Divert         = 3,
        Transfer       = 4,
        AttTransfer    = 5,
        Pickup         = 6,
        Take           = 7,
        TransferBack   = 8
    }

    /// <summary>
    /// A writer is configured from the phone system and a style number and can take single
    /// parameter updates. It opens for a timestamp and an id, reporting success as a bool, then
    /// writes lines and is flushed and closed or shut down.
    /// </summary>
    internal interface ICDRWriter
    {
        string Name { get; }
        void   ReadConfig(SOLLAVEX.Configuration.IPhoneSystem phs, int style);
        void   UpdateConfigParam(string name, string val);
        bool   Open(DateTime dateTime, int cid);
        void   Write(string line);
        void   FlushAndClose();
        void   Shutdown();
    }
}
