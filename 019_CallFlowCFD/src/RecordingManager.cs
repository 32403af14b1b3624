/*
 * Keeps the root folder for call flow audio and hands out unused file and folder names for
 * recordings. One lazily created instance holds a shared counter, and every method locks the same
 * object, so two concurrent calls cannot take the same counter value.
 */
using System;
using System.IO;
using SOLLAVEX.Configuration;

namespace CallFlow.CFD
{
    /// <summary>
    /// Singleton class that manages the audio folder and the recording file names
    /// </summary>
    public class RecordingManager
    {
        private static RecordingManager instance = null;

        public string AudioFolder { get; set; } = String.Empty;

        private static readonly object lockObj = new ();

        /// <summary>
        /// Starts at 0 whenever the process starts; the name loops below skip numbers whose file or
        /// folder already exists.
        /// </summary>
        private int nextRecordingAudioId = 0;

        private RecordingManager()
        {
            // The audio root is the configured IVRPROMPTPATH parameter plus a Callflows subfolder,
            // which is created if it does not exist.
            AudioFolder = Path.Combine(SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("IVRPROMPTPATH"), "Callflows");
            if (!Directory.Exists(AudioFolder))
            {
                Directory.CreateDirectory(AudioFolder);
            }
        }

        public static RecordingManager Instance
        {
            get
            {
                // Locking on every read ensures that only one instance is created when several
                // threads ask at once.
                lock (lockObj)
                {
                    if (instance == null)
                    {
                        instance = new RecordingManager();
                    }
                    return instance;
                }
            }
        }

        public string GetNextTemporalAudioFolderName(string projectFolder, TempWavFileManager tempWavFileManager)
        {
            // Monitor locks are reentrant, so calling the inner overload, which takes the same
            // lock, works on this thread.
            lock (lockObj)
            {
                var filename = GetNextTemporalAudioFolderName(projectFolder);

                tempWavFileManager.AddFolder(filename);

                return filename;
            }
        }
        public string GetNextTemporalAudioFileName(string projectFolder, TempWavFileManager tempWavFileManager)
        {
            lock (lockObj)
            {
                var filename = GetNextTemporalAudioFileName(projectFolder);

                tempWavFileManager.AddFile(filename);

                return filename;
            }
        }

        public string GetNextTemporalAudioFolderName(string projectFolder)
        {
            lock (lockObj)
            {
                string tempFolder;
                do
                {
                    // The counter is pre-incremented on each try; for example, with the counter at
                    // 4 and Temp_5 already existing, Temp_6 is returned. The folder is created
                    // here, so the name is taken at once.
                    tempFolder = Path.Combine(AudioFolder, projectFolder, "Temp_" + (++nextRecordingAudioId).ToString());
                }
                while (Directory.Exists(tempFolder));

                Directory.CreateDirectory(tempFolder);

                return tempFolder;
            }
        }
        public string GetNextTemporalAudioFileName(string projectFolder)
        {
            lock (lockObj)
            {
                string filename;
                //Make sure the generated filename doesn't exist
                do
                {
                    // Only checks for an existing file and does not create one, so the name is
                    // occupied only once the caller writes the file.
                    filename = Path.Combine(AudioFolder, projectFolder, "Temp_" + (++nextRecordingAudioId).ToString() + ".wav");
                }
                while (File.Exists(filename));

                return filename;
            }
        }


        public string GetNextSurveyRecordingFileName(string recordingsPath)
        {
            lock (lockObj)
            {
                string filename = "";

                // Names combine the timestamp, to the second, with a random non-negative int and
                // are retried until no such file exists. recordingsPath is not created here.
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                //Make sure the generated filename doesn't exist
                do
                {
                    filename = Path.Combine(recordingsPath, "SurveyRecording_" + timestamp + "_" + Random.Shared.Next().ToString() + ".wav");
                }
                while (File.Exists(filename));

                return filename;
            }
        }
    }
}
