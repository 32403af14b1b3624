/*
 * Keeps a blacklist checker in step with configuration by listening to the phone system's insert,
 * update and delete notifications and forwarding those for the BLACKLIST entity. Status queries
 * and new blocks go straight to the checker. Dispose unsubscribes before disposing the checker, so
 * no later notification reaches it.
 */
using System.Net;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

internal sealed class BlackListMonitor : IDisposable, IBlackListMonitor
{
  private readonly BlackListChecker Checker;
  private readonly IPhoneSystem root;
  private const string NAME = "BLACKLIST";
  private readonly ManualResetEventSlim Loaded = new(false);

  public BlackListMonitor(IPhoneSystem root)
  {
    this.root = root;

    // Handlers are attached before the checker exists, so a notification can arrive during
    // construction. The Loaded gate holds such handlers until Checker is assigned.
    root.Inserted += Inserted;
    root.Updated += Updated;
    root.Deleted += Deleted;

    Checker = new BlackListChecker(root);
    Loaded.Set();
  }

  public void Dispose()
  {
    root.Inserted -= Inserted;
    root.Updated -= Updated;
    root.Deleted -= Deleted;
    Checker.Dispose();
  }

  public int GetStatus(IPAddress addr)
  {
    return Checker.GetStatus(addr);
  }

  public BlackListEntry InsertOrUpdateEntry(IPAddress addr, TimeSpan expires, string description)
  {
    return Checker.Block(addr, expires, description);
  }

  void Inserted(object sender, NotificationEventArgs e)
  {
    if (e.EntityName == NAME)
    {
      // Blocks until the constructor has created Checker. After that this wait returns at once.
      Loaded.Wait();
      Checker.Add((BlackListEntry)e.ConfObject);
    }
  }

  void Updated(object sender, NotificationEventArgs e)
  {
    if (e.EntityName == NAME)
    {
      Loaded.Wait();
      Checker.Update((BlackListEntry)e.ConfObject);
    }
  }

  void Deleted(object sender, NotificationEventArgs e)
  {
    if (e.EntityName == NAME)
    {
      Loaded.Wait();
      Checker.Remove((BlackListEntry)e.ConfObject);
    }
  }
}
