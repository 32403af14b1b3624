/*
 * The providers whose trunks the phone system can provision itself (numbers bought and the trunk
 * set up through the provider's API).
 */
namespace _BRIVOLIA.Integration.Trunks;

public enum TrunkType
{
    Twilio,
}
