/*
 * Defines the contract a speech-to-text engine meets. Live recognition runs in order:
 * StartRecognition returns a task object, ProcessAudioStreamBytes feeds audio into that object,
 * and EndRecognition closes it. Text arrives through the RecognitionCallback, flagged when it is
 * final. TranscribeAudio instead converts a whole audio buffer in one call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Net.Http;

namespace CallFlow.CFD
{
    //PURPOSE               :   SPEECH TO TEXT ENGINE ABSTRACT CLASS
    public abstract class AbsSpeechToTextEngine
    {

        public delegate void RecognitionCallback(string recognition, bool isFinalRecognition);

        //PURPOSE               :   START RECOGNITUON
        public abstract Task<AbsSpeechRecognitionTask> StartRecognition(string languageCode, List<string> dictionary, List<string> hints, RecognitionCallback recognitionCallback);

        //PURPOSE               :   PROCESS AUDIO BYTES
        public abstract Task ProcessAudioStreamBytes(AbsSpeechRecognitionTask speechRecognitionTask, byte[] bytes, int count);

        //PURPOSE               :   AUDIO TRANSCRIBE 
        public abstract Task<string> TranscribeAudio(string languageCode, List<string> hints, byte[] bytes);

        //PURPOSE               :   END RECOGNITION
        public abstract Task EndRecognition(AbsSpeechRecognitionTask speechRecognitionTask);
    }
}
