/*
 * Feeds one waitable queue with the S_SENDCHAT statistics records found at start and those
 * reported by change listeners, then drains it, sending each record's chat through ChatManager and
 * deleting the record only after the send succeeds. A failed send is logged and the record is left
 * in place, not requeued. Stop enqueues null, which ends the loop.
 */
using System.Threading.Tasks;
using LoggerNet; using GenericUtilsNet;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;
using System;
using static LoggerNet.LoggerExtensions;

namespace MyPhoneServer.Common
{
    static class ExternalChatService
    {
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ExternalChatService");

        public static async Task RunAsync(IPhoneSystem root)
        {
            var stats = root.InitializeStatistics("S_SENDCHAT");
            foreach (var s in stats)
                _stats.Enqueue(s);

            using var ps_event = new PsTypeEventListener<PhoneSystem>();
            // Any phone-system change requeues every current S_SENDCHAT record, including ones
            // already waiting.
            ps_event.SetTypeHandler(null, x => { stats = root.GetAllStatisticsRecords("S_SENDCHAT"); foreach (var s in stats) _stats.Enqueue(s); }, null, x => true);
            using var stats_event = new PsTypeEventListener<Statistics>("S_SENDCHAT");
            stats_event.SetTypeHandler(null, _stats.Enqueue, null, y => true);

            while (true)
            {
                var osstat = await _stats.DequeueAsync();
                if (osstat == null) break;
                try
                {
                    Log.LogInformation("Sending emergency chat");
                    await ChatManager.SendChat(osstat["sender_number"], osstat["sender_name"], osstat["message"], osstat["recipients"]);
                    osstat.Delete();
                }
                catch (Exception e)
                {
                    Log.LogException(e);
                }
            }
        }

        static readonly WaitableQueue<Statistics?> _stats = new WaitableQueue<Statistics?>();

        public static void Stop()
        {
            // A null entry is the stop signal; records queued before it are still sent first.
            _stats.Enqueue(null);
        }
    }
}
