/*
 * The legs of a third-party call that a segment can belong to.
 */
namespace CallHistoryReceiver.Metadata;

public enum Leg
{
    Original
}
