/*
 * Holds one project cache manager per project folder, shared across the whole process. Managers
 * are created on first request and kept for the life of the process. A background loop calls
 * Cleanup on every manager every ten minutes. It holds the same lock that guards instance creation
 * and the map, so lookups wait while a cleanup runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
  internal class TextToSpeechCacheManager
  {
    private static TextToSpeechCacheManager instance = null;
    private static readonly object lockObj = new object();
    private readonly Dictionary<string, TextToSpeechProjectCacheManager> projectCacheMap;
    private readonly Task cleanupThread;

    private async Task CleanupTask()
    {
      while (true)
      {
        // The delay comes before the work, so the first cleanup happens ten minutes after the
        // instance is created.
        await Task.Delay(600000); // 10 minutes

        lock (TextToSpeechCacheManager.lockObj)
        {
          foreach (var projectCacheManager in this.projectCacheMap)
          {
            try
            {
              projectCacheManager.Value.Cleanup().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
              System.Diagnostics.Trace.TraceError("Text to speech cache cleanup failed: " + e);
            }
          }
        }
      }
    }

    private TextToSpeechCacheManager()
    {
      projectCacheMap = new Dictionary<string, TextToSpeechProjectCacheManager>();
      // Calling the async method runs it until its first await and then returns the pending task.
      cleanupThread = CleanupTask();
    }

    public static TextToSpeechCacheManager Instance
    {
      get
      {
        lock (lockObj)
        {
          if (instance == null)
          {
            instance = new TextToSpeechCacheManager();
          }
          return instance;
        }
      }
    }

    public TextToSpeechProjectCacheManager ForProject(ICall myCall, string projectFolder)
    {
      lock (lockObj)
      {
        // Entries are keyed by folder alone, so the call from the first request builds the
        // manager; later calls for the same folder get that manager and their own call is not
        // used.
        if (!projectCacheMap.TryGetValue(projectFolder, out TextToSpeechProjectCacheManager value))
        {
          value = new TextToSpeechProjectCacheManager(myCall, projectFolder);
          projectCacheMap.Add(projectFolder, value);
        }

        return value;
      }
    }
  }
}
