/*
 * Exposes a queue's optional settings as typed get/set extension methods. Each setting is backed
 * by one custom property, described by a static parameter object that holds its key, description
 * and default. Getters read through GetProperty and setters write through SetProperty. None of the
 * setters calls Save, so persisting is left to the caller; ResetStatistics is the exception and
 * saves at once. A few values are converted on the way: notify codes as a comma list of integers,
 * the caller limit as a string where zero means empty, and the reset schedule as XML parsed into a
 * ConfigSchedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public static class QueueExtension
    {
        /// <summary>
        /// Each parameter object pairs the stored property key with a description and the value
        /// returned when the property is unset; for example, an unset callback enable time reads as
        /// -1 and an unset wrap-up time reads as 0.
        /// </summary>
        internal static readonly BoolParameterObj QueuePlayFillIntroPrompt =
            new BoolParameterObj("PLAY_FULL_INTRO_PROMPT", "Play full intro prompt before calling agents", false);

        internal static readonly StringParameterObj QueueErrorCodes =
            new StringParameterObj("QUEUE_ERRORCODES", "Defines the Queue email notification error codes", string.Empty);

        internal static readonly BoolParameterObj QueuePriorityQueue =
            new BoolParameterObj("PRIORITY", "Specifies the queue priority", false);

        internal static readonly IntParameterObj QueueCallbackEnableTime =
            new IntParameterObj("CALLBACK_ENABLE_TIME", "Used to enable the Call Back Option for Queue", -1);

        internal static readonly StringParameterObj QueueCallbackPrefix =
            new StringParameterObj("CB_DIAL_PREFIX", "Used for Call Center Edition to specify the Callback Outbound Rule", string.Empty);

        internal static readonly IntParameterObj QueueWrapUpTime =
            new IntParameterObj("WRAPUP_TIME", "Used for Call Center Edition to specify the wrap-up time", 0);

        internal static readonly IntParameterObj QueueSLATime =
            new IntParameterObj("TOO_LONG_WAIT_NOTIFY_TIME", "Specifies the timeout for Queue Callback Notification (SLA)", 0);

        /// <summary>
        /// Kept as a string property rather than an int one; GetMaxCallersInQueue and
        /// SetMaxCallersInQueue translate between the empty string and zero.
        /// </summary>
        internal static readonly StringParameterObj QueueMaxCallersInQueue =
            new StringParameterObj("MAXCALLERSINQUEUE", "Maximum callers in Queue", string.Empty);

        internal static readonly IntParameterObj QueueAbilityOptOutRecording =
            new IntParameterObj("OPTOUTREC", "Specifies the queue ability to opt out of recording (DTMF 3)", 0);

        internal static readonly BoolParameterObj QueueResetStatistic =
            new BoolParameterObj("RESET_STATS", "Reset Agent Call Statistics for Queue", false);

        internal static readonly StringParameterObj QueueResetStatisticsSchedule =
            new StringParameterObj("QUEUESCHEDULEDTASKS", "Used to save the task scheduler settings to reset statistics", string.Empty);

        internal static readonly BoolParameterObj QueueResetStatisticsScheduleEnabled =
            new BoolParameterObj("QUEUESCHEDULEDTASKSEN", "Specifies if the queue has task scheduled to reset statistics", false);

        internal static readonly BoolParameterObj QueueAgentAvailabilityMode =
            new BoolParameterObj("AGENT_AVAILABILITY_MODE", "Specifies whether the queue should poll agents even when they have active calls", false);

        /// <summary>
        /// Falls back to an empty ConfigSchedule both when no XML is stored and when parsing
        /// throws, so callers always receive a schedule object and never see the parse error.
        /// </summary>
        public static ConfigSchedule GetResetStatisticsSchedule(this Queue q)
        {
            var xml = GetResetStatisticsScheduleXML(q);
            if (!string.IsNullOrEmpty(xml))
                try
                {
                    return ConfigSchedule.ParseXML(xml);
                }
                catch
                {
                }

            return new ConfigSchedule();
        }

        public static void SetResetStatisticsSchedule(this Queue q, ConfigSchedule schedule)
        {
            // The first argument joins number and name with a space, so number 800 and name Sales
            // give "800 Sales"; the number is also passed on its own.
            q.SetResetStatisticsScheduleXML(schedule.ToXML($"{q.Number} {q.Name}", q.Number));
        }

        public static bool GetPlayFullIntroPrompt(this Queue q)
        {
            return q.GetProperty(QueuePlayFillIntroPrompt);
        }

        public static void SetPlayFullIntroPrompt(this Queue q, bool play)
        {
            q.SetProperty(QueuePlayFillIntroPrompt, play);
        }

        public static QueueNotifyCode[] GetNotifyCodes(this Queue q)
        {
            // Splits on commas, drops empty entries and casts each integer to the enum: "1,,4"
            // yields codes 1 and 4, an empty property yields an empty array, and a non-numeric
            // entry makes int.Parse throw.
            return q.GetProperty(QueueErrorCodes).Split(",".ToArray(), StringSplitOptions.RemoveEmptyEntries)
                .Select(x => (QueueNotifyCode)int.Parse(x)).ToArray();
        }

        public static void SetNotifyCodes(this Queue q, IEnumerable<QueueNotifyCode> notifyCodes)
        {
            // Writes the enum values as their integers joined by commas, the same form
            // GetNotifyCodes reads back; an empty sequence stores an empty string.
            q.SetProperty(QueueErrorCodes, string.Join(",", notifyCodes.Cast<int>()));
        }

        public static bool GetPriorityQueue(this Queue q)
        {
            return q.GetProperty(QueuePriorityQueue);
        }

        public static void SetPriorityQueue(this Queue q, bool priority)
        {
            q.SetProperty(QueuePriorityQueue, priority);
        }

        public static bool GetAgentAvailabilityMode(this Queue q)
        {
            return q.GetProperty(QueueAgentAvailabilityMode);
        }

        public static void SetAgentAvailabilityMode(this Queue q, bool priority)
        {
            q.SetProperty(QueueAgentAvailabilityMode, priority);
        }

        public static int GetCallbackEnableTime(this Queue q)
        {
            return q.GetProperty(QueueCallbackEnableTime);
        }

        public static void SetCallbackEnableTime(this Queue q, int enableTime)
        {
            q.SetProperty(QueueCallbackEnableTime, enableTime);
        }

        public static string GetCallbackPrefix(this Queue q)
        {
            return q.GetProperty(QueueCallbackPrefix);
        }

        public static void SetCallbackPrefix(this Queue q, string prefix)
        {
            q.SetProperty(QueueCallbackPrefix, prefix);
        }

        public static int GetSLATime(this Queue q)
        {
            return q.GetProperty(QueueSLATime);
        }

        public static void SetSLATime(this Queue q, int slaTime)
        {
            q.SetProperty(QueueSLATime, slaTime);
        }

        public static int GetWrapUpTime(this Queue q)
        {
            return q.GetProperty(QueueWrapUpTime);
        }

        public static void SetWrapUpTime(this Queue q, int slaTime)
        {
            q.SetProperty(QueueWrapUpTime, slaTime);
        }

        public static int GetMaxCallersInQueue(this Queue q)
        {
            var max = q.GetProperty(QueueMaxCallersInQueue);
            // Blank or whitespace-only text means no limit and reads as 0; any other text must
            // parse as an integer or this throws.
            if (!string.IsNullOrWhiteSpace(max))
                return int.Parse(max);
            return 0;
        }

        public static void SetMaxCallersInQueue(this Queue q, int maxCallers)
        {
            // Zero is stored as an empty string rather than "0", so 0 and an unset property read
            // back the same; 25 is stored as "25".
            q.SetProperty(QueueMaxCallersInQueue, maxCallers == 0 ? "" : maxCallers.ToString());
        }

        public static int GetAbilityOptOutRecording(this Queue q)
        {
            return q.GetProperty(QueueAbilityOptOutRecording);
        }

        public static void SetAbilityOptOutRecording(this Queue q, int optoutrec)
        {
            q.SetProperty(QueueAbilityOptOutRecording, optoutrec);
        }

        public static void ResetStatistics(this Queue q)
        {
            if (q.GetHashCode() == 0)
                return;

            // The stored flag is flipped rather than set, so every call writes a value different
            // from the last one. The queue is saved immediately, unlike with the plain setters.
            var tval = q.GetProperty(QueueResetStatistic);
            q.SetProperty(QueueResetStatistic, !tval);
            q.Save();
        }

        public static string GetResetStatisticsScheduleXML(this Queue q)
        {
            return q.GetProperty(QueueResetStatisticsSchedule);
        }

        public static void SetResetStatisticsScheduleXML(this Queue q, string xmlSchedule)
        {
            q.SetProperty(QueueResetStatisticsSchedule, xmlSchedule);
        }

        public static bool GetResetStatisticsScheduleEnabled(this Queue q)
        {
            return q.GetProperty(QueueResetStatisticsScheduleEnabled);
        }

        public static void SetResetStatisticsScheduleEnabled(this Queue q, bool enabled)
        {
            q.SetProperty(QueueResetStatisticsScheduleEnabled, enabled);
        }
    }
}
