/*
 * Shared limits, defaults and fixed names for configuration values. Most numeric settings come as
 * Min, Max and Def constants with the same prefix, and many maximums are 65535, the largest
 * ushort. The few non-constant members are either computed on access or collections that can still
 * be changed at run time.
 */
namespace ConfigurationManagementModel
{
    using ExtensionUtils.Ivr;
    using System;
    using System.Collections.Generic;

    public static class Constants
    {
        public const string AppForWindowsModel = "App for Windows";
        /// <summary>
        /// Verbatim string holding the Windows local named-pipe path prefix.
        /// </summary>
        public const string PipeName = @"\\.\pipe\";
        public const int MaxBlackListEntries = 9999;
        public const int RingGroupRingTimeMin = 1;
        public const int RingGroupRingTimeMax = 65535;
        public const int RingGroupRingTimeDef = 30;
        public const int QueueRingTimeMin = 5;
        public const int QueueRingTimeMax = 65535;
        public const int QueueRingTimeDef = 30;
        public const int QueueMaxWaitTimeMin = 15;
        public const int QueueMaxWaitTimeMax = 65535;
        public const int QueueMaxWaitTimeDef = 1800;  // 30 mins
        /// <summary>
        /// The announcement interval has only a minimum and a default among these constants.
        /// </summary>
        public const int QueueAnnouncementIntervalMin = 10;
        public const int QueueAnnouncementIntervalDef = 60;
        public const int QueueWrapUpTimeMin = 0;
        public const int QueueWrapUpTimeMax = 65535;
        public const int QueueWrapUpTimeDef = 2;
        public const int QueueMaxCallersInQueueMin = 0;
        public const int QueueMaxCallersInQueueMax = 65535;
        public const int QueueMaxCallersInQueueDef = 0;
        public const int QueueSLATimeMin = 0;
        public const int QueueSLATimeMax = 65535;
        public const int QueueSLATimeDef = 0;
        public const int QueueCallbackTimeoutMin = 0;
        public const int QueueCallbackTimeoutMax = 65535;
        public const int QueueCallbackTimeoutDef = 600;
        public const int ExtensionPinProtectTimeoutMin = 1;
        public const int ExtensionPinProtectTimeoutMax = 600;
        public const int ExtensionAvailableRuleNoAnswerTimoutMin = 1;
        public const int ExtensionAvailableRuleNoAnswerTimoutMax = 600;
        public const int ExtensionAvailableRuleNoAnswerTimoutDefault = 20;
        public const int VoipTimeBetweenRegistrationMin = 0;
        /// <summary>
        /// ushort.MaxValue is 65535, so this range matches the other 65535 maximums.
        /// </summary>
        public const int VoipTimeBetweenRegistrationMax = ushort.MaxValue;
        public const int VoipTimeBetweenRegistrationDef = 60;
        public const string EmergencyRuleStr = "EM_No_";
        /// <summary>
        /// This is a property, not a const, so every read returns whatever IvrUtils.HolIvrName
        /// currently returns.
        /// </summary>
        public static string HolIvrName => IvrUtils.HolIvrName;

        /// <summary>
        /// Lookups ignore case, so "ONHOLD.WAV" is found as "onhold.wav". Readonly fixes only the
        /// reference, and entries can still be added or removed.
        /// </summary>
        public static readonly ISet<string> SystemPromptsDisallowDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "onhold.wav",
            "Empty.wav",
            "OfficeClosed.wav",
            "USProgresstone.wav"
        };

        /// <summary>
        /// These are static readonly fields rather than const, so their values are read at run time
        /// instead of being compiled into callers.
        /// </summary>
        public static readonly string PortNumberVariableName = "%%port_number%%";
        public static readonly string PortNumberPrefix = "port_number_";
    }
}
