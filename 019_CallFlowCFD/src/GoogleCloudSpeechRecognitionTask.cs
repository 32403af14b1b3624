/*
 * Holds the open Google streaming call together with the background task reading its responses, so
 * audio writes, end of input and the final wait for one recognition all act on the same pair.
 */
using System.Threading.Tasks;
using System.Net.Mail;
using System.Net.Http;

using Google.Cloud.Speech.V1;

namespace CallFlow.CFD
{
    //PURPOSE               :   GOOGLE SPEECH RECOGNITION
    public class GoogleCloudSpeechRecognitionTask : AbsSpeechRecognitionTask
    {
        //PURPOSE               :   STREAMING CALL
        public SpeechClient.StreamingRecognizeStream StreamingCall { get; }

        //PURPOSE               :   PRO TASK
        public Task ResponseProcessorTask { get; }


        public GoogleCloudSpeechRecognitionTask(SpeechClient.StreamingRecognizeStream streamingCall, Task responseProcessorTask)
        {

            this.StreamingCall = streamingCall;
            this.ResponseProcessorTask = responseProcessorTask;
        }

    }
}
