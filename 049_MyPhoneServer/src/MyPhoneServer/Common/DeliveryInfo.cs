/*
 * Holds a sender's number and bridge, both empty by default, and delivery records.
 */
using System.Text.Json;
using System.Collections.Generic;

#nullable enable

namespace MyPhoneServer.Common
{
    class DeliveryInfo
    {
        // source/sender
        public string SenderNumber { get; set; } = "";
        public string SenderBridge { get; set; } = "";

        /// <summary>
        /// Get-only; callers fill this list in place.
        /// </summary>
        public List<DeliveryRecord> Records { get; } = new List<DeliveryRecord>();
    }
}
