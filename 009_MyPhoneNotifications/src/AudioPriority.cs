/*
 * Values of AudioInfo.Type as the phone system fills them for a transcription: 1 a call recording,
 * 2 a voicemail.
 */
namespace MyPhone.Notifications
{
    public static class AudioPriority
    {
        public const int Voicemail = 2;
    }
}
