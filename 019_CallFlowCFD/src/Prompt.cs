/*
 * Defines the prompt kinds a flow can queue, each turning its settings into a list of audio file
 * names for PromptQueue. AudioFilePrompt resolves one file path, NumberPrompt produces
 * '#'-prefixed tokens for a number, and TextToSpeechAudioPrompt synthesizes text through an engine
 * and returns the cached file from TextToSpeechCacheManager. Expression handlers are evaluated
 * when file names are requested, so values reflect the flow's state at queuing time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace CallFlow.CFD
{
    public abstract class AbsPrompt
    {
        /// <summary>
        /// projectFolder is the lower-cased project name from PromptQueue. An empty list means
        /// there is nothing to play.
        /// </summary>
        public abstract Task<List<string>> GetFileNames(string projectFolder, TempWavFileManager tempWavFileManager);
    }

    public class AudioFilePrompt : AbsPrompt
    {
        private readonly StringExpressionHandler audioFileNameHanlder;

        public AudioFilePrompt(StringExpressionHandler audioFileNameHanlder)
        {
            this.audioFileNameHanlder = audioFileNameHanlder;
        }

        /// <summary>
        /// A rooted path is used as is. A relative one is placed under the recording audio folder
        /// and then the project folder, so 'welcome.wav' in project folder 'sales' becomes
        /// AudioFolder/sales/welcome.wav.
        /// </summary>
        public override Task<List<string>> GetFileNames(string projectFolder, TempWavFileManager tempWavFileManager)
        {
            string fileName = audioFileNameHanlder();

            return Task.FromResult(new List<string>()
            {
                Path.IsPathRooted(fileName) ? fileName : Path.Combine(RecordingManager.Instance.AudioFolder, projectFolder, fileName)
            });
        }
    }

    public class NumberPrompt : AbsPrompt
    {
        public enum NumberFormats
        {
            FullNumber,
            GroupedByTwo,
            OneByOne
        }

        private readonly NumberFormats numberFormat;
        private readonly StringExpressionHandler numberHanlder;

        public NumberPrompt(NumberFormats numberFormat, StringExpressionHandler numberHanlder)
        {
            this.numberFormat = numberFormat;
            this.numberHanlder = numberHanlder;
        }

        /// <summary>
        /// FullNumber yields one token of '#' plus the number, and GroupedByTwo yields '##' plus
        /// the number, both untrimmed. OneByOne trims and yields one '#' token per character, so '
        /// 402 ' becomes '#4', '#0', '#2'. An empty number in OneByOne gives an empty list.
        /// </summary>
        public override Task<List<string>> GetFileNames(string projectFolder, TempWavFileManager tempWavFileManager)
        {
            List<string> fileNames = new List<string>();
            string number = numberHanlder();

            if (numberFormat == NumberFormats.FullNumber)
            {
                fileNames.Add("#" + number);
            }
            else if (numberFormat == NumberFormats.GroupedByTwo)
            {
                fileNames.Add("##" + number);
            }
            else
            {
                string trimmedNumber = number.Trim();
                for (int i = 0; i < trimmedNumber.Length; i++)
                {
                    fileNames.Add("#" + trimmedNumber[i]);
                }
            }

            return Task.FromResult(fileNames);
        }
    }

    public class TextToSpeechAudioPrompt : AbsPrompt
    {
        public enum TextToSpeechFormats
        {
            Text,
            SSML,
            ssml = SSML
        }

        public enum TextToSpeechVoiceTypes
        {
            Standard,
            Neural,
            Wavenet
        }

        private readonly LogFormatter logFormatter;
        private readonly ICall myCall;
        private readonly AbsTextToSpeechEngine engine;
        private readonly string voiceName = string.Empty;
        private readonly TextToSpeechVoiceTypes voiceType;
        private readonly TextToSpeechFormats format;
        private readonly StringExpressionHandler textHandler;

        /// <summary>
        /// Builds an Amazon Polly engine from the keys and region with no lexicons. voiceType is
        /// left at its default, Standard.
        /// </summary>
        [Obsolete("Use TextToSpeechAudioPrompt(ICall myCall, string logHeader, AbsTextToSpeechEngine engine, string voiceName, TextToSpeechVoiceTypes voiceType, TextToSpeechFormats format, StringExpressionHandler textHandler)")]
        public TextToSpeechAudioPrompt(ICall myCall, string logHeader, string clientId, string clientSecret, string region, string voiceName, TextToSpeechFormats format, StringExpressionHandler textHandler)
        {
            this.logFormatter = new LogFormatter(myCall, logHeader, "TextToSpeechAudioPrompt");
            this.myCall = myCall;
            this.engine = new AmazonPollyTextToSpeechEngine(new AmazonPollySettings(clientId, clientSecret, region));
            this.voiceName = voiceName;
            this.format = format;
            this.textHandler = textHandler;
        }

        public TextToSpeechAudioPrompt(ICall myCall, string logHeader, AbsTextToSpeechEngine engine, string voiceName, TextToSpeechVoiceTypes voiceType, TextToSpeechFormats format, StringExpressionHandler textHandler)
        {
            this.logFormatter = new LogFormatter(myCall, logHeader, "TextToSpeechAudioPrompt");
            this.myCall = myCall;
            this.engine = engine;
            this.voiceName = voiceName;
            this.voiceType = voiceType;
            this.format = format;
            this.textHandler = textHandler;
        }

        /// <summary>
        /// A missing handler or empty text returns an empty list, so nothing is queued. Otherwise
        /// the cache manager scoped to this call and project folder returns one file name for the
        /// text with this engine, voice, voice type and format.
        /// </summary>
        public override async Task<List<string>> GetFileNames(string projectFolder, TempWavFileManager tempWavFileManager)
        {
            string text = this.textHandler != null ? this.textHandler() : string.Empty;

            if (string.IsNullOrEmpty(text))
            {
                logFormatter.Trace($"Ignoring empty text...");
                return new List<string>();
            }

            return new List<string>
            {
                await TextToSpeechCacheManager.Instance.ForProject(myCall, projectFolder).GetTextToSpeechFileName(logFormatter, engine, voiceName, voiceType, format, text)
            };
        }
    }
}
