/*
 * A WAV file that can't be streamed to the speech engine (missing, not 16-bit PCM mono, too long).
 */
namespace RenleLia;

public class AudioStreamException : Exception
{
    public AudioStreamException(string message) : base(message)
    {
    }
}
