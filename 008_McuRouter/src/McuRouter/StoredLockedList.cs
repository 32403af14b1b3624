/*
 * A thread-safe store of items keyed by string, which it can save to and load from a JSON file.
 * Every read and write runs under one static semaphore. Methods that change the contents only
 * raise a flag. A background task started by the constructor wakes every
 * Config.DataWriterFlushTime, serializes the whole store while holding that lock, and writes the
 * text only when it differs from the last save. SaveOverride and LoadOverride can replace the file
 * access. LoadFromFile or LoadFromJson fill the store, and Dispose requests a final save and stops
 * the writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace McuRouter
{
  /// <summary>
  /// Items must convert to and from JObject, because the store is saved as one JSON object with one
  /// property per key, in key order.
  /// </summary>
  public class StoredLockedList<T> : IJsonConvertible, IDisposable where T : IJsonConvertible
  {
    /// <summary>
    /// When set, this receives the file name and the serialized store in place of the disk write;
    /// its bool result is ignored.
    /// </summary>
    public Func<string, JObject, Task<bool>> SaveOverride { get; set; }
    public Func<string, JObject> LoadOverride { get; set; }
    protected static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The semaphore is static, so all stores with the same T share one lock and wait on each
    /// other.
    /// </summary>
    protected static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
    private static readonly AsyncLocal<bool> lockHeld = new AsyncLocal<bool>();
    protected SortedDictionary<string, T> ItemList;
    protected string FileName;
    /// <summary>
    /// Set by SaveToFile and cleared by the writer under the lock, so several changes between two
    /// flushes cause only one serialization.
    /// </summary>
    private bool WannaWrite;
    private readonly Task FileWriter;
    /// <summary>
    /// The text last written (or handed to SaveOverride), used to skip writes whose contents have
    /// not changed.
    /// </summary>
    private string lastSaved;
    private readonly System.Threading.CancellationTokenSource CTS = new System.Threading.CancellationTokenSource();
    /// <summary>
    /// With an empty file name no writer task is started, so the store stays in memory only and
    /// LoadFromFile does nothing.
    /// </summary>
    protected StoredLockedList(string fileName = "")
    {
      FileName = fileName;
      ItemList = new SortedDictionary<string, T>();
      if (!FileName.Equals(""))
      {
        FileWriter = Task.Run(async () =>
        {
          while (!CTS.IsCancellationRequested)
          {
            // Cancelling CTS ends this wait early; a pending flush still runs before the loop stops.
            try
            {
              await Task.Delay(Config.DataWriterFlushTime, CTS.Token);
            }
            catch (OperationCanceledException)
            {
            }
            if (WannaWrite)
            {
              await semaphoreSlim.WaitAsync();
              lockHeld.Value = true;
              try
              {
                WannaWrite = false;
                try
                {
                  // The lock is already held here and marked as held in this flow, so
                  // ToJsonConvertibleAsync reads the items without waiting again.
                  JObject jo = await ToJsonConvertibleAsync();
                  string s = jo.ToString();
                  if (s != lastSaved)
                  {
                    // lastSaved is set before the write, so a failed write of this same text is
                    // not tried again until the contents change.
                    lastSaved = s;
                    if (SaveOverride != null)
                    {
                      await SaveOverride(FileName, jo);
                    }
                    else
                    {
                      // The parent directory is created only when the file does not exist yet.
                      string dir = Path.GetDirectoryName(FileName);
                      if (!File.Exists(FileName) && !string.IsNullOrEmpty(dir))
                      {
                        Directory.CreateDirectory(dir);
                      }
                      File.WriteAllText(FileName, s);
                    }
                  }
                }
                catch (Exception e)
                {
                  MyLog.Error("SaveToFile: " + e.Message);
                }
              }
              catch (Exception e)
              {
                MyLog.Error("SaveToFile: " + e.Message);
              }
              finally
              {
                lockHeld.Value = false;
                semaphoreSlim.Release();
              }
            }
          }
        }, CTS.Token);
      }
    }
    /// <summary>
    /// SaveToFile here only raises the flag; the writer must still run a flush before the
    /// cancellation takes effect.
    /// </summary>
    public void Dispose()
    {
      SaveToFile();
      CTS.Cancel();
      if (FileWriter != null)
      {
        try
        {
          FileWriter.Wait();
        }
        catch (AggregateException e)
        {
          MyLog.Error("Dispose: " + e.Message);
        }
        FileWriter.Dispose();
      }
      CTS.Dispose();
    }
    /// <summary>
    /// Inserts a new key or replaces an existing one; compare Update, which ignores keys that are
    /// missing.
    /// </summary>
    public async Task Set(string key, T item)
    {
      await semaphoreSlim.WaitAsync();
      try
      {
        ItemList[key] = item;
        SaveToFile();
      }
      catch (Exception e)
      {
        MyLog.Error("Add: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
    }
    public async Task<bool> ContainsKey(string key)
    {
      bool res = false;
      await semaphoreSlim.WaitAsync();
      try
      {
        res = ItemList.ContainsKey(key);
      }
      catch (Exception e)
      {
        MyLog.Error("ContainsKey: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
      return res;
    }    
    /// <summary>
    /// A missing key is left absent and no save is flagged.
    /// </summary>
    public async Task Update(string key, T item)
    {
      await semaphoreSlim.WaitAsync();
      try
      {
        if (ItemList.ContainsKey(key))
        {
          ItemList[key] = item;
          SaveToFile();
        }
      }
      catch (Exception e)
      {
        MyLog.Error("Update: " + e.Message);
      }
      finally { semaphoreSlim.Release(); }
    }
    /// <summary>
    /// Returns the removed item, or default(T) (null for reference types) when the key was absent;
    /// only an actual removal flags a save.
    /// </summary>
    public async Task<T> Remove(string key)
    {
      T res = default(T);
      await semaphoreSlim.WaitAsync();
      try
      {
        if (ItemList.TryGetValue(key, out res))
        {
          MyLog.Debug("Remove: key=" + key);
          ItemList.Remove(key);
          SaveToFile();
        }
        else
        {
          res = default(T);
        }
      }
      catch (Exception e)
      {
        MyLog.Error("Remove: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
      return res;
    }
    /// <summary>
    /// A missing key yields default(T) and is not logged.
    /// </summary>
    public async Task<T> Get(string key)
    {
      T res = default(T);
      await semaphoreSlim.WaitAsync();
      try
      {
        if (!ItemList.TryGetValue(key, out res))
        {
          res = default(T);
        }
      }
      catch (Exception e)
      {
        MyLog.Error("Get: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
      return res;
    }
    public async Task<List<T>> GetAll()
    {
      List<T> res = new List<T>();
      await semaphoreSlim.WaitAsync();
      try
      {
        // Returns a new list in key order, so callers can walk it without the lock; the items
        // themselves are shared with the store.
        res = ItemList.Select(v => v.Value).ToList();
      }
      catch (Exception e)
      {
        MyLog.Error("GetAll: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
      return res;
    }
    public async Task Clear()
    {
      await semaphoreSlim.WaitAsync();
      try
      {
        ItemList.Clear();
        SaveToFile();
      }
      catch (Exception e)
      {
        MyLog.Error("Clear: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
    }
    public async Task<int> Count()
    {
      int res = 0;
      await semaphoreSlim.WaitAsync();
      try
      {
        res = ItemList.Count;
      }
      catch (Exception e)
      {
        MyLog.Error("Count: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
      return res;
    }

    /// <summary>
    /// Each item's own conversion is awaited in turn and stored under its key.
    /// </summary>
    public async Task<JObject> ToJsonConvertibleAsync()
    {
      JObject jo = new JObject();
      bool locked = false;
      // The lock is taken unless this flow already holds it. When it does, as the background
      // writer does, the read goes ahead without waiting, so that caller does not wait on
      // itself.
      if (!lockHeld.Value)
      {
        locked = true;
        await semaphoreSlim.WaitAsync();
      }
      try
      {
        foreach (KeyValuePair<string, T> kvp in ItemList)
        {
          jo[kvp.Key] = await kvp.Value.ToJsonConvertibleAsync();
        }
      }
      catch (Exception e)
      {
        MyLog.Error("ToJsonConvertible: " + e.Message);
      }
      finally
      {
        if (locked)
        {
          semaphoreSlim.Release();
        }
      }
      return jo;
    }

    /// <summary>
    /// Only marks the store as changed; the write happens on the next background flush, and not at
    /// all when the file name is empty.
    /// </summary>
    public void SaveToFile()
    {
      WannaWrite = true;
    }

    /// <summary>
    /// LoadOverride takes precedence over the file. A missing file gives an empty object, which
    /// still clears the store through FromJsonConvertibleAsync. Errors are logged and not thrown.
    /// </summary>
    public async Task LoadFromFile()
    {
      if (FileName == "")
        return;
      try
      {
        JObject jo = new JObject();
        if (LoadOverride != null)
        {
          jo = LoadOverride(FileName);
        }
        else if (File.Exists(FileName))
        {
          jo = JObject.Parse(File.ReadAllText(FileName));
        }
        await FromJsonConvertibleAsync(jo);
      }
      catch (Exception e)
      {
        MyLog.Error("LoadFromFile: " + e.Message);
      }
    }

    public async Task LoadFromJson(JObject jo)
    {
      await FromJsonConvertibleAsync(jo);
    }

    /// <summary>
    /// Replaces the contents: the store is cleared first, then one new T is built per property.
    /// </summary>
    public async Task FromJsonConvertibleAsync(JObject jo)
    {
      await semaphoreSlim.WaitAsync();
      try
      {
        ItemList.Clear();
        foreach (KeyValuePair<string, JToken> el in jo)
        {
          // T needs a public parameterless constructor. If creating it throws, the outer catch
          // ends the load and keeps the entries added so far.
          T item = Activator.CreateInstance<T>();
          try
          {
            // An entry whose value is not an object, or that fails to convert, is logged and
            // skipped, and the remaining entries still load.
            await item.FromJsonConvertibleAsync((JObject)el.Value);
            ItemList.Add(el.Key, item);
          }
          catch (Exception e)
          {
            MyLog.Error($"FromJsonConvertibleAsync: {e.Message}");
          }
        }
      }
      catch (Exception e)
      {
        MyLog.Error("FromJsonConvertible: " + e.Message);
      }
      finally
      {
        semaphoreSlim.Release();
      }
    }
  }
}
