using System.Text.RegularExpressions;

namespace _BRIVOLIA.BackupRestore.Helpers
{
    /// <summary>
    /// Contains all the regex source generated helper classes for validating backup and restore cron strings and zip file names.  
    /// </summary>
    partial class BackupCronRestoreCronValidationRegex
    {
        /// <summary>
        /// The regex pattern for a cron that runs every x hours. 
        /// </summary>
        //    0             0           */1         *           *       ?
        //  ^0\s+0\s+\*/([0-9]+)\s+\*\s+\*\s+\?$
        [GeneratedRegex(@"^0\s+0\s+\*/([0-9]+)\s+\*\s+\*\s+\?$", RegexOptions.Compiled)]
        public static partial Regex EveryNHoursCron();

        /// <summary>
        /// The regex pattern for a daily cron at a specific minute and hour.
        /// </summary>
        //    0             30           2          *           *       ?
        //  ^0\s+([0-9]+)\s+([0-9]+)\s+\*\s+\*\s+\?$
        [GeneratedRegex(@"^0\s+([0-9]+)\s+([0-9]+)\s+\*\s+\*\s+\?$", RegexOptions.Compiled)]
        public static partial Regex DailyAtTimeCron();

        /// <summary>
        /// The regex pattern for a weekly cron at a specific minute and hour on a specific day of the week.
        /// </summary>
        //    0             30           2          ?           *       1
        [GeneratedRegex(@"^0\s+([0-9]+)\s+([0-9]+)\s+\?\s+\*\s+([0-9])$", RegexOptions.Compiled)]
        public static partial Regex WeeklyOnDayCron();

        /// <summary>
        /// The regex pattern for a zip file's name.
        /// </summary>
        [GeneratedRegex(@"^[\w\-]+\.zip$", RegexOptions.Compiled)]
        public static partial Regex ZipFileName();
    }
}
