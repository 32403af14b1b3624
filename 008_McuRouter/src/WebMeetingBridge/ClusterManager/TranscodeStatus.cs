/*
 * Values of AudioTranscodeItem.Status: an item starts Unknown when it is queued.
 */
namespace WebMeetingBridge.ClusterManager;

public static class TranscodeStatus
{
	public const int Unknown = 0;
}
