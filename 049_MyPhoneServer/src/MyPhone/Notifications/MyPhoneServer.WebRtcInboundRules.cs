/*
 * Carries a list of inbound number rules as one message with its own Action, and hands change
 * detection for the whole list to JoinTool.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "WebRtcInboundRules")]
    public class WebRtcInboundRules : ExtensibleExtListBase<WebRtcInboundRules, WebRtcInboundRule>, IExtensibleExtList<WebRtcInboundRule>, IExtensibleExt, IExtensible
    {
        public WebRtcInboundRules CompareAndUpdate(WebRtcInboundRules fullupdate)
        {
            return JoinTool.CompareAndUpdate<WebRtcInboundRules, WebRtcInboundRule>(this, fullupdate);
        }

        private readonly List<WebRtcInboundRule> _Items = new List<WebRtcInboundRule>();

        [ProtoMember(1, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action { get; set; }

        /// <summary>
        /// Items has no setter, so protobuf-net adds to the existing list when reading; the list is
        /// created once and never replaced.
        /// </summary>
        [ProtoMember(2)]
        public List<WebRtcInboundRule> Items
        {
            get { return _Items; }
        }

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
