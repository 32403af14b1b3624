/*
 * Groups a meeting's stored row with its meeting data and media server data so they can be passed
 * around as one object.
 */
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Concurrent;
using Wm.PortalServer;

namespace McuRouter
{
    public class MeetingFullState
    {
        public MeetingFullRow MeetingFullRow { get; set; }
        public MeetingData MeetingData { get; set; }
        public McuData McuData { get; set; }

        public MeetingFullState()
        {
        }
    }
}
