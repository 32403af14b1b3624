/*
 * Transcription engine choices; None is zero, so unset means none.
 */
namespace GenericUtilsNet
{
    public enum TranscribeEngine
    {
        None = 0,
        Google = 1,
        OpenAI = 2,
        Whisper = 3,
        Engine3CX = 4
    }
}
