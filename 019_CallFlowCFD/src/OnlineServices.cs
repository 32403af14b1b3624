/*
 * Holds the configuration objects a call flow uses for speech services. OnlineServices pairs one
 * text-to-speech engine with one speech-to-text engine, AmazonPollySettings carries a key pair, a
 * region and lexicon names for Amazon Polly, and GoogleCloudSettings carries a credentials JSON
 * string for Google Cloud. All values are set once in constructors and exposed read-only.
 */
using System.Collections.Generic;

namespace CallFlow.CFD
{
    public class OnlineServices
    {
        public OnlineServices(AbsTextToSpeechEngine textToSpeechEngine, AbsSpeechToTextEngine speechToTextEngine)
        {
            TextToSpeechEngine = textToSpeechEngine;
            SpeechToTextEngine = speechToTextEngine;
        }

        public AbsTextToSpeechEngine TextToSpeechEngine { get; private set; }

        public AbsSpeechToTextEngine SpeechToTextEngine { get; private set; }
    }

    public class AmazonPollySettings
    {
        public AmazonPollySettings(string clientId, string clientSecret, string region)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            Region = region;
            // The three-argument form always starts with an empty lexicon list, so Lexicons is
            // never null on this path.
            Lexicons = new List<string>();
        }

        public AmazonPollySettings(string clientId, string clientSecret, string region, List<string> lexicons)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            Region = region;
            Lexicons = lexicons;
        }

        public string ClientId { get; private set; }

        public string ClientSecret { get; private set; }

        public string Region { get; private set; }

        public List<string> Lexicons { get; private set; }
    }

    public class GoogleCloudSettings
    {
        public GoogleCloudSettings(string json)
        {
            JSON = json;
        }

        public string JSON { get; private set; }
    }
}
