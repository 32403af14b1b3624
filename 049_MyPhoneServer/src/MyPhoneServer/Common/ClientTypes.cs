/*
 * Lists the kinds of connected client, numbered implicitly from Intruder 0 to WmBridge 5, so an
 * unset value means Intruder.
 */
namespace MyPhoneServer.Common;

public enum ClientTypes
{
    Intruder,
    Anonymous,
    Extension,
    Bridge,
    GatewayService,
    WmBridge,
    Phone,
    Mobile,
    MobileNative,
    FullClient,
    Crm,
    ExternalLine,
    Reserved,
    Unknown,
}
