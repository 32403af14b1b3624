/*
 * Describes one inbound number rule for browser calls and computes change-only updates for it. An
 * enabled rule is built from an external line rule and takes its Data as the DID; a disabled rule
 * is built from a bare number. CompareAndUpdate and SyncProps2 follow the same diff pattern as the
 * conference state: each differing non-null field is written into the full state and into a lazily
 * created Updated message, and null is returned when nothing differs.
 */
using System;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "WebRtcInboundRule")]
    public class WebRtcInboundRule : IExtensibleExt, IExtensibleExtGeneric<WebRtcInboundRule>, IExtensible
    {
        public WebRtcInboundRule(SOLLAVEX.Configuration.ExternalLineRule rule)
        {
            Action = ActionType.FullUpdate;
            // Id is the rule object's hash code, and CallUrl starts empty rather than null.
            Id = rule.GetHashCode();
            IsEnabled = true;
            DID = rule.Data;
            CallUrl = "";
        }

        // Constructor for disabled DID rules
        public WebRtcInboundRule(string disabledDid)
        {
            Action = ActionType.FullUpdate;
            // Every disabled rule gets Id -1, so Id alone does not tell disabled rules apart.
            Id = -1;
            IsEnabled = false;
            DID = disabledDid;
            CallUrl = "";
        }

        public WebRtcInboundRule()
        {
        }

        /// <summary>
        /// Returns null when this has no Id; Action is not copied, so only IsEnabled, DID and
        /// CallUrl are compared against fullUpdate, which is changed in place.
        /// </summary>
        public WebRtcInboundRule CompareAndUpdate(WebRtcInboundRule fullUpdate)
        {
            if (Id == null)
                return null;

            var val = new WebRtcInboundRule
            {
                IsEnabled = IsEnabled,
                DID = DID,
                CallUrl = CallUrl
            };
            return SyncProps2(fullUpdate, val, Id.Value);
        }
        /// <summary>
        /// A null field in val counts as unchanged; when every field matches, the Lazy is never
        /// read and null is returned.
        /// </summary>
        internal static WebRtcInboundRule SyncProps2(WebRtcInboundRule fullUpdate, WebRtcInboundRule val, int id)
        {
            fullUpdate.Action = ActionType.FullUpdate;
            var result = new Lazy<WebRtcInboundRule>(() => new WebRtcInboundRule() { Action = ActionType.Updated, Id = id });

            if (val.Action != null && !val.Action.Equals(fullUpdate.Action))
            {
                result.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

            if (val.IsEnabled != null && !val.IsEnabled.Equals(fullUpdate.IsEnabled)) fullUpdate.IsEnabled = result.Value.IsEnabled = val.IsEnabled;
            if (val.DID != null && !val.DID.Equals(fullUpdate.DID)) fullUpdate.DID = result.Value.DID = val.DID;
            if (val.CallUrl != null && !val.CallUrl.Equals(fullUpdate.CallUrl)) fullUpdate.CallUrl = result.Value.CallUrl = val.CallUrl;

            return result.IsValueCreated ? result.Value : null;
        }

        [ProtoMember(1, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action { get; set; }

        [ProtoMember(2, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public int? Id { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(3, IsRequired = false)]
        public bool? IsEnabled { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(4, IsRequired = false)]
        public string DID { get; set; }

        [System.ComponentModel.DefaultValue(default(string))]
        [ProtoMember(5, IsRequired = false)]
        public string CallUrl { get; set; }

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        public override string ToString()
        {
            // Null values print as false or "<null>" instead of empty text, so a missing DID or
            // URL is still visible in the output.
            return $"IsEnabled: {IsEnabled ?? false}, DID: {DID ?? "<null>"}, CallUrl: {CallUrl ?? "<null>"}";
        }
    }
}
