/*
 * Defines the single operation every speech engine provides: synthesize text with a given voice
 * into an audio file.
 */
using static CallFlow.CFD.TextToSpeechAudioPrompt;

namespace CallFlow.CFD;

public abstract class AbsTextToSpeechEngine {

    public abstract Task ConvertTextToSpeech(string fileName, string voiceName, TextToSpeechVoiceTypes voiceType, TextToSpeechFormats format, string text);
}
