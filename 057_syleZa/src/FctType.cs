/*
 * The PMS functions a MyPMS message carries (MyPmsObj.FuctionType), as InterpretMyPmsMess handles
 * them: check-in, check-out, guest name, room move, do-not-disturb, message lamp, call restriction
 * and wake-up.
 */
namespace syleZa
{
    public enum FctType
    {
        CheckIn,
        CheckOut,
        Name,
        Name4,
        DND,
        MessWaiting,
        CallRestr,
        WakeUp
    }
}
