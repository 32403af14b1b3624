/*
 * Maps each combination of voice name, voice type and text to a generated WAV file in the
 * project's temporary audio folder, so a repeated prompt reuses its audio instead of calling a
 * speech engine again. The constructor loads the map as JSON from a per-project system setting,
 * and the map is written back after every lookup and every cleanup. GetTextToSpeechFileName and
 * Cleanup take the same one-slot semaphore, so the map, its files and the stored setting are never
 * changed by two callers at once. Cleanup prunes by age first, then by count, removing the least
 * recently used entries.
 */
using System.Security.Cryptography;
using System.Text;

namespace CallFlow.CFD;

class TextToSpeechProjectCacheManager {
    /// <summary>
    /// Falls back to the default whenever the setting is missing, empty or not an integer, because
    /// int.TryParse returns false for null and non-numeric input; for example "abc" gives 512 for
    /// the file limit.
    /// </summary>
    private static int GetIntegerValue(string s, int defaultValue) {
        if (int.TryParse(s, out var value)) {
            return value;
        } else {
            return defaultValue;
        }
    }

    private int maxFiles;
    private int maxAge;

    /// <summary>
    /// Called at construction and at the start of every Cleanup, so limits changed in system
    /// settings take effect on the next cleanup cycle.
    /// </summary>
    private void UpdateCacheParametrization() {
        maxFiles = GetIntegerValue(ps.GetParameterValue("CFD_TTS_CACHE_MAX_FILES")!, 512);
        maxAge = GetIntegerValue(ps.GetParameterValue("CFD_TTS_CACHE_MAX_AGE")!, 30); //days
    }

    /// <summary>
    /// An initial and maximum count of one makes this an async-compatible mutex over
    /// cachedWavFileMap, its files and the stored setting.
    /// </summary>
    private readonly SemaphoreSlim semaphoreSlim = new(1, 1);

    private readonly SOLLAVEX.Configuration.PhoneSystem ps;
    private readonly LogFormatter noCallLogFormatter;

    private readonly string projectFolder;
    /// <summary>
    /// Keys are the Base64 MD5 hashes built in GetTextToSpeechFileName; values hold the WAV path
    /// and the last use time that drives pruning.
    /// </summary>
    private readonly Dictionary<string, CachedWavFile> cachedWavFileMap;

    public TextToSpeechProjectCacheManager(ICall myCall, string projectFolder) {
        ps = myCall.PS;
        noCallLogFormatter = new LogFormatter(myCall, projectFolder, "TextToSpeechProjectCacheManager");

        this.projectFolder = projectFolder;
        //Load cachedWavFileMap from configuration
        try {
            // The setting name includes the upper-cased project folder, so each project keeps its
            // own cache; UpdateStoredCache writes under the same name.
            var serializedCachedWavFileMap = ps.GetParameterValue("CFD_TTS_CACHE_" + projectFolder.ToUpperInvariant());
            if (!string.IsNullOrEmpty(serializedCachedWavFileMap)) {
                // A JSON literal null deserializes to null, hence the fallback to an empty map.
                cachedWavFileMap = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, CachedWavFile>>(serializedCachedWavFileMap)
                    ?? new Dictionary<string, CachedWavFile>();
            } else {
                cachedWavFileMap = new Dictionary<string, CachedWavFile>();
            }
            UpdateCacheParametrization();
        } catch (Exception ex) {
            noCallLogFormatter.Error("Error deserializing cache information from BRIVOLIA parameters: " + ex.ToString());
            cachedWavFileMap = new Dictionary<string, CachedWavFile>();
        }
    }

    private static string VoiceTypeToString(TextToSpeechAudioPrompt.TextToSpeechVoiceTypes voiceType) => voiceType switch {
        TextToSpeechAudioPrompt.TextToSpeechVoiceTypes.Standard => "Standard",
        TextToSpeechAudioPrompt.TextToSpeechVoiceTypes.Neural => "Neural",
        _ => "Wavenet"
    };

    /// <summary>
    /// Serializes the whole map on each call, so the stored setting also carries refreshed last use
    /// times; callers already hold the semaphore.
    /// </summary>
    private void UpdateStoredCache() {
        //Update cache in BRIVOLIA configuration parameters
        var serializedCachedWavFileMap = Newtonsoft.Json.JsonConvert.SerializeObject(cachedWavFileMap);
        ps.SetParameter(("CFD_TTS_CACHE_" + projectFolder.ToUpperInvariant()), serializedCachedWavFileMap);
    }

    /// <summary>
    /// Matching keys are collected first and deleted afterward, because removing from a Dictionary
    /// while enumerating it throws InvalidOperationException.
    /// </summary>
    private void DeleteEntriesUsingFilePath(LogFormatter logFormatter, string filePath) {
        List<string> keysToRemove = new();

        //find elements to remove
        foreach (KeyValuePair<string, CachedWavFile> entry in cachedWavFileMap) {
            if (entry.Value.FilePath == filePath) {
                keysToRemove.Add(entry.Key);
            }
        }

        //remove elements
        foreach (var key in keysToRemove) {
            var cachedWavFile = cachedWavFileMap[key];
            logFormatter.Trace("Deleting cache entry with FilePath='{0}' - LastUsageDt='{1}'", cachedWavFile.FilePath, cachedWavFile.LastUsageDt.ToString("yyyy-MM-dd HH:mm:ss"));
            DeleteEntry(key);
        }
    }

    /// <summary>
    /// Returns the name of the WAV file containing the text translated into speech.
    /// </summary>
    /// <param name="logFormatter">Log formatter used for tracing</param>
    /// <param name="engine">Text to speech engine</param>
    /// <param name="voiceName">The name of the voice to use for the text to speech translation.</param>
    /// <param name="voiceType">The type of the voice to use for the text to speech translation.</param>
    /// <param name="format">The format of the text. Text can be plain text or a SSML document.</param>
    /// <param name="text">The text to translate to speech</param>
    /// <returns>Name of the WAV file</returns>
    public async Task<string> GetTextToSpeechFileName(LogFormatter logFormatter, AbsTextToSpeechEngine engine, string voiceName, TextToSpeechAudioPrompt.TextToSpeechVoiceTypes voiceType, TextToSpeechAudioPrompt.TextToSpeechFormats format, string text) {
        // Hashing turns voice name, voice type and text of any length into a fixed 24-character
        // Base64 key.
        var cacheText = voiceName + VoiceTypeToString(voiceType) + text;
        //hack: transcribe from String going through utf-8 byte array in order to properly manage special chars (áéí..)
        var mapKey = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(cacheText)));

        await semaphoreSlim.WaitAsync(); //lock semaphore for cachedWavFileMap access control
        // The semaphore stays held across the engine call, so concurrent requests wait for one
        // another, even on a cache hit.
        try {
            // A hit needs both the entry and its file on disk; an entry whose file has vanished
            // counts as a miss and is overwritten by the assignment below.
            if (cachedWavFileMap.TryGetValue(mapKey, out var cachedWavFile) && File.Exists(cachedWavFile.FilePath)) {
                //cache entry and corresponding file exist
                logFormatter.Trace("Using cached WAV with filePath='{0}' for text='{1}'", cachedWavFile.FilePath, text);
                // Refreshing the time keeps often used prompts out of age and count pruning;
                // UpdateStoredCache below persists the new time.
                cachedWavFile.MarkUsage();
            } else {
                //cache entry or corresponding file does not exist
                var filePath = RecordingManager.Instance.GetNextTemporalAudioFileName(projectFolder);

                // Any entry already pointing at the path about to be written is removed, and its
                // file deleted, so no other key keeps mapping to audio that is about to be
                // replaced.
                DeleteEntriesUsingFilePath(logFormatter, filePath);

                logFormatter.Trace("Generating text to speech to filePath='{0}' for text='{1}'", filePath, text);
                // If the engine throws, nothing is added to the map, the finally block still
                // releases the semaphore and the exception reaches the caller.
                await engine.ConvertTextToSpeech(filePath, voiceName, voiceType, format, text);
                cachedWavFile = new CachedWavFile(filePath);
                cachedWavFileMap[mapKey] = cachedWavFile;
            }

            // Runs on hits too, so the stored last use times stay current.
            UpdateStoredCache();

            return cachedWavFile.FilePath;
        } finally {
            semaphoreSlim.Release();  //release semaphore for cachedWavFileMap access control
        }
    }

    /// <summary>
    /// A failed file deletion is only logged, and the entry is removed either way. File.Delete does
    /// not throw when the file is already absent.
    /// </summary>
    private void DeleteEntry(string key) {
        var cachedWavFile = cachedWavFileMap[key];

        try {
            File.Delete(cachedWavFile.FilePath);
        } catch (Exception e) {
            noCallLogFormatter.Error("Error deleting cached WAV file '{0}': {1}", cachedWavFile.FilePath, e);
        }

        cachedWavFileMap.Remove(key);
    }

    public async Task Cleanup() {

        await semaphoreSlim.WaitAsync(); //lock semaphore for cachedWavFileMap access control

        try {
            noCallLogFormatter.Trace("Starting cache cleanup cycle.");

            //parametrization could be updated using brivolia settings web UI. Update the values of maxFiles and maxAge
            UpdateCacheParametrization();

            List<string> keysToRemove = new();

            //find and delete files older than configured value
            foreach (KeyValuePair<string, CachedWavFile> entry in cachedWavFileMap) {
                // Uses local time; with maxAge 30, an entry last used 31 days ago is removed, and
                // one used exactly 30 days ago is kept because the comparison is strict.
                if ((DateTime.Now - entry.Value.LastUsageDt).TotalDays > maxAge) {
                    keysToRemove.Add(entry.Key);
                }
            }

            foreach (var key in keysToRemove) {
                var cachedWavFile = cachedWavFileMap[key];
                noCallLogFormatter.Trace("Deleting cache entry with FilePath='{0}' - LastUsageDt='{1}'", cachedWavFile.FilePath, cachedWavFile.LastUsageDt.ToString("yyyy-MM-dd HH:mm:ss"));

                DeleteEntry(key);
            }

            //delete exceeding files
            var numFilesToRemove = cachedWavFileMap.Count - maxFiles;
            if (numFilesToRemove > 0) {
                var sortedCachedWavFileMap = new List<KeyValuePair<string, CachedWavFile>>();
                foreach (var item in cachedWavFileMap) {
                    sortedCachedWavFileMap.Add(item);
                }
                // Sorts ascending by last use time, so the first numFilesToRemove items are the
                // least recently used.
                sortedCachedWavFileMap.Sort(delegate (KeyValuePair<string, CachedWavFile> a, KeyValuePair<string, CachedWavFile> b) {
                    return a.Value.LastUsageDt.CompareTo(b.Value.LastUsageDt);
                });

                for (int i = 0; i < numFilesToRemove; ++i) {
                    var cachedWavFile = cachedWavFileMap[sortedCachedWavFileMap[i].Key];
                    noCallLogFormatter.Trace("Deleting cache entry with FilePath='{0}' - LastUsageDt='{1}'", cachedWavFile.FilePath, cachedWavFile.LastUsageDt.ToString("yyyy-MM-dd HH:mm:ss"));

                    DeleteEntry(sortedCachedWavFileMap[i].Key);
                }
            }

            // Persists the map even when nothing was removed.
            UpdateStoredCache();

            noCallLogFormatter.Trace("Finished cache cleanup cycle.");
        } finally {
            semaphoreSlim.Release();  //release semaphore for cachedWavFileMap access control
        }
    }
}
