using System.Net.Mail;
using System.Net.Http;

namespace CallFlow.CFD
{
    //PURPOSE               :   ABSTRACT SPEECH RECOGNITION
    public abstract class AbsSpeechRecognitionTask
    {
    }
}
