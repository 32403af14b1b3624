/*
 * Builds a protobuf-serialisable push subscription from server statistics and merges later copies
 * into a stored one. The constructor takes the Id from the statistics' snapshot hash code, wraps
 * the statistics in PushSubscriptionData and parses the last activity time. CompareAndUpdate is
 * called on a freshly built instance, with the stored instance as its argument. It copies its own
 * values into a temporary and hands both to SyncProps2, which writes each differing value into the
 * stored object and into a delta message. The caller gets that delta, or null when nothing
 * differed.
 */
using System;

namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"PushSubscription")]
  public class PushSubscription : IExtensibleExt, global::ProtoBuf.IExtensible
  {
    public PushSubscription(SOLLAVEX.Configuration.Statistics stat)
    {
      // The key is the hash code of the statistics viewed as a snapshot, so two statistics objects
      // with equal hash codes land on the same list entry.
      Id = ((SOLLAVEX.Configuration.IOMSnapshot)stat).GetHashCode();
      Action = ActionType.FullUpdate;
      Subscription = new PushSubscriptionData(stat);

      // When the text does not match the exact pattern, TryParseExact returns false and leaves utc
      // at its default value, so LastActivity then comes from that default rather than from the
      // statistics.
      DateTimeOffset.TryParseExact(stat[@"last_activity"], @"yyyy-MM-dd HH\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset utc);
      LastActivity = utc.UtcDateTime;
    }
    public PushSubscription CompareAndUpdate(PushSubscription fullUpdate)
    {
      // Without an Id no delta can be keyed, so nothing is compared and the stored object is left
      // as it is.
      if (!Id.HasValue) return null;
      // Action is left null here, so SyncProps2 skips its Action branch for calls coming from this
      // method.
      var prevState = new PushSubscription {Subscription = Subscription, LastActivity = LastActivity};

      return SyncProps2(fullUpdate, prevState, Id.Value);
    }
    internal static PushSubscription SyncProps2(PushSubscription fullUpdate, PushSubscription val, int id)
    {
      fullUpdate.Action = ActionType.FullUpdate;
      // Lazy defers building the delta until the first differing field. IsValueCreated at the end
      // then tells a change apart from no change.
      var result = new Lazy<PushSubscription>(() => new PushSubscription { Action = ActionType.Updated, Id=id, Subscription = new PushSubscriptionData() });

      if (val.Action != null && val.Action != fullUpdate.Action)
      {
        result.Value.Action = val.Action;
        fullUpdate.Action = val.Action;
        fullUpdate.Id = id;
      }

      // Each write goes to both objects at once: fullUpdate, the stored copy, keeps the full
      // current state, while the delta gets only the changed values.
      if (val.LastActivity != null && !val.LastActivity.Equals(fullUpdate.LastActivity))
      {
        fullUpdate.LastActivity = result.Value.LastActivity = val.LastActivity;
      }
      // A null new value never clears a stored one; only non-null values that differ by Equals are
      // copied.
      if (val.Subscription.DeliveryType != null && !val.Subscription.DeliveryType.Equals(fullUpdate.Subscription.DeliveryType))
      {
        fullUpdate.Subscription.DeliveryType = result.Value.Subscription.DeliveryType = val.Subscription.DeliveryType;
      }
      if (val.Subscription.DestinationAddress != null && !val.Subscription.DestinationAddress.Equals(fullUpdate.Subscription.DestinationAddress))
      {
        fullUpdate.Subscription.DestinationAddress = result.Value.Subscription.DestinationAddress = val.Subscription.DestinationAddress;
      }
      if (val.Subscription.Instance != null && !val.Subscription.Instance.Equals(fullUpdate.Subscription.Instance))
      {
        fullUpdate.Subscription.Instance = result.Value.Subscription.Instance = val.Subscription.Instance;
      }
      if (val.Subscription.ModelName != null && !val.Subscription.ModelName.Equals(fullUpdate.Subscription.ModelName))
      {
        fullUpdate.Subscription.ModelName = result.Value.Subscription.ModelName = val.Subscription.ModelName;
      }
      if (val.Subscription.CustomName != null && !val.Subscription.CustomName.Equals(fullUpdate.Subscription.CustomName))
      {
        fullUpdate.Subscription.CustomName = result.Value.Subscription.CustomName = val.Subscription.CustomName;
      }
      if (val.Subscription.Options != null && !val.Subscription.Options.Equals(fullUpdate.Subscription.Options))
      {
        fullUpdate.Subscription.Options = result.Value.Subscription.Options = val.Subscription.Options;
      }
      return result.IsValueCreated ? result.Value : null;
    }

    public PushSubscription() {}

    private ActionType? _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    private int? _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    private PushSubscriptionData _Subscription;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Subscription", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public PushSubscriptionData Subscription
    {
      get { return _Subscription; }
      set { _Subscription = value; }
    }

    private DateTime _LastActivity;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"LastActivity", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime LastActivity
    {
      get { return _LastActivity; }
      set { _LastActivity = value; }
    }

    /// <summary>
    /// protobuf-net keeps fields with unknown tags here, so they survive a read followed by a
    /// re-write.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
