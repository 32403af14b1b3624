/*
 * Caches one integer system parameter and keeps it current by listening to insert, update and
 * delete notifications, raising Changed after each refresh. Nothing touches the phone system until
 * the first GetValue or Enabled call, which subscribes and reads the value once through Lazy.
 */
using System;
using System.Threading;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public sealed class IntParameter : IDisposable
{
    private readonly Lazy<bool> Initialize;

    private IPhoneSystem PhoneSystem;
    private readonly string Name;
    private readonly int Default;

    private volatile int value;

    public IntParameter(string name, IPhoneSystem ps = null, int defValue = 0)
    {
        PhoneSystem = ps;
        Name = name;
        Default = defValue;
        value = defValue;
        Initialize = new(() =>
        {
            PhoneSystem ??= SOLLAVEX.Configuration.PhoneSystem.Root;
            PhoneSystem.Inserted += Root_Updated;
            PhoneSystem.Updated += Root_Updated;
            PhoneSystem.Deleted += Root_Updated;
            value = GetUpdate();
            return true;
        });
    }

    public bool Enabled => GetValue() != 0;

    public event EventHandler Changed;

    public int GetValue() => Initialize.Value ? value : Default;

    /// <summary>
    /// A missing or non-numeric value gives Default, so with a default of 0 the text abc reads as 0
    /// and 15 reads as 15.
    /// </summary>
    private int GetUpdate() => int.TryParse(PhoneSystem.GetParameterValue(Name), out var result) ? result : Default;

    private void Root_Updated(object sender, NotificationEventArgs e)
    {
        if (e.EntityName != "PARAMETER" || e.ConfObject is not Parameter param || param.Name != Name)
        {
            return;
        }

        // A deleted parameter reverts to Default instead of being re-read.
        var newValue = Default;
        if (e.Operation != UpdateOperation.Delete)
        {
            newValue = GetUpdate();
        }

        _ = Interlocked.Exchange(ref value, newValue);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // If the phone system was never set or resolved, there is nothing to unsubscribe.
        var ps = PhoneSystem;
        if (ps == null)
        {
            return;
        }

        ps.Inserted -= Root_Updated;
        ps.Updated -= Root_Updated;
        ps.Deleted -= Root_Updated;
        PhoneSystem = null;
    }
}
