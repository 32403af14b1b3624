/*
 * Transcription scope. Both is 3, the sum of the other two values.
 */
namespace ConfigurationManagementModel
{
	public enum TranscriptionLevel
	{
		VoicemailsOnly = 1,
		RecordingsOnly = 2,
		Both = 3
	}
}
