/*
 * Collects audio file names from prompts and plays them on the call in batches. Prompts add their
 * resolved files in order, and PlayNext hands everything queued to the call in one PlayPrompt
 * request and marks the queue as playing. When that playback completes, the callback posts a
 * prompt-played event to the call flow. The playing flag stays set until NotifyPlayFinished clears
 * it, so that call has to come before the next batch can start.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace CallFlow.CFD
{
    public class PromptQueue
    {
        private readonly ICallflow callflow;
        private readonly ICall myCall;
        private readonly Queue<string> promptQueue;
        private bool isPlaying;
        private readonly LogFormatter logFormatter;

        public PromptQueue(ICallflow callflow, ICall myCall, string projectName, string logHeader)
        {
            this.callflow = callflow;
            this.myCall = myCall;
            this.promptQueue = new Queue<string>();
            this.isPlaying = false;
            // Prompts receive this lower-cased project name as the folder for their relative audio
            // paths.
            this.ProjectAudioFolder = projectName.ToLowerInvariant();
            this.logFormatter = new LogFormatter(myCall, logHeader, "PromptQueue");
        }

        public bool IsEmpty { get { return promptQueue.Count == 0; } }

        public string ProjectAudioFolder { get; set; }

        public async Task AddPrompt(AbsPrompt prompt, TempWavFileManager tempWavFileManager)
        {
            foreach (string fileName in await prompt.GetFileNames(ProjectAudioFolder, tempWavFileManager))
            {
                // Null or empty names are skipped, so a prompt that yields nothing adds nothing.
                if (!string.IsNullOrEmpty(fileName))
                {
                    promptQueue.Enqueue(fileName);
                }
            }
        }

        public async Task AddPrompts(List<AbsPrompt> prompts, TempWavFileManager tempWavFileManager)
        {
            // Prompts are resolved one after another, so their files keep the list order.
            foreach (AbsPrompt prompt in prompts)
            {
                await AddPrompt(prompt, tempWavFileManager);
            }
        }

        public bool IsPlaying()
        {
            return isPlaying;
        }

        public void NotifyPlayFinished()
        {
            isPlaying = false;
        }
        
        /// <summary>
        /// Returns true whenever files are queued, including when it only logs because a batch is
        /// still playing; those files wait for a later call after NotifyPlayFinished. Returns false
        /// only on an empty queue.
        /// </summary>
        public bool PlayNext(PlayPromptOptions options)
        {
            if (promptQueue.Count > 0)
            {
                if (isPlaying)
                {
                    logFormatter.Trace("PlayNext audio file ignored because there is another audio file already being played");
                }
                else
                {
                    List<string> fileNames = new List<string>();

                    while (promptQueue.Count > 0)
                    {
                        string fileName = promptQueue.Dequeue();
                        logFormatter.Trace($"Start playing file: {fileName}");
                        fileNames.Add(fileName);
                    }

                    myCall.PlayPrompt(null, fileNames.ToArray(), options, _ =>
                    {
                        callflow.PostPromptPlayedEvent();
                    });

                    isPlaying = true;
                }

                return true;
            }

            return false;
        }
    }
}
