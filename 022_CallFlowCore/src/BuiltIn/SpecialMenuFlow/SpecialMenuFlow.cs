/*
 * Runs a voicemail menu on a phone call. It finds the mailbox from the caller ID, or from an
 * extension number and PIN that the caller keys in, then announces the message counts. After that
 * the caller can play, delete, call back or forward messages, or change the status profile, PIN,
 * greeting or self-ID recording. Every keyed choice goes through GetUserInput, which gathers DTMF
 * digits against timers. Message metadata lives in S_VOICEMAIL statistics records and the audio
 * lives in folders under VOICEMAILBOX_PATH. The mailbox, message list and playback position are
 * shared instance state, and failed-PIN counters are static and shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CallFlow;
using static CallFlow.ScriptingHost;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

// ReSharper disable once CheckNamespace
namespace CallFlowCore.BuiltIn.SpecialMenuFlow
{
    public class SpecialMenuFlow : ScriptBase<SpecialMenuFlow>
    {
        /// <summary>
        /// Ends a digit entry early. Pressed alone, it exits or cancels in most menus. GetUserInput
        /// keeps it in the returned string unless trimDelimiter is set.
        /// </summary>
        public const char EndOfInputChar = '#';

        /// <summary>
        /// Name of the call attribute that GetPromptSet checks first when choosing the prompt set.
        /// </summary>
        public const string LanguageAttribute = "language";

        /// <summary>
        /// Timestamp format of the statistics records, parsed as UTC. Its fields run from year down
        /// to hundredths of a second, so an ordinal string comparison orders timestamps by time,
        /// which the ScanMailbox sort relies on.
        /// </summary>
        public const string DateTimeFormat = "yyyyMMddHHmmss.ff";
        /// <summary>
        /// Statistics table with one record per message. Records are matched to a mailbox through
        /// their "callee" field.
        /// </summary>
        public const string StatName = "S_VOICEMAIL";
        public const string SELF_ID_WAV = "self_id_prompt.wav";
        public const string GREETING_WAV = "savevmgreeting.wav";

        /// <summary>
        /// For each extension ID, the expiry ticks of its recent failed PIN entries. It is static,
        /// so failures count across all calls in the process. This dictionary is also the lock
        /// object for AbusedExtensions.
        /// </summary>
        private static readonly Dictionary<int, List<long>> FailedLoginTicks = new Dictionary<int, List<long>>();
        /// <summary>
        /// Extension ID mapped to the UTC tick at which its login block ends.
        /// </summary>
        private static readonly Dictionary<int, long> AbusedExtensions = new Dictionary<int, long>();

        /// <summary>
        /// Root folder read from VOICEMAILBOX_PATH. Message audio sits under
        /// Extensions/&lt;number&gt; and per-mailbox data under Data/&lt;number&gt;; ScanMailbox
        /// fills the two folder fields below.
        /// </summary>
        private string VoiceMailPath = "";
        private string VoiceMailBoxFolder = "";
        private string VoiceMailDataFolder = "";
        /// <summary>
        /// Valid messages of the current mailbox, sorted unread first and then newest first.
        /// ScanMailbox clears and refills it.
        /// </summary>
        private readonly List<Message> Messages = new List<Message>();

        /// <summary>
        /// Folder name passed to every PlayPrompt call. InitPromptSet sets it during login.
        /// </summary>
        private string PromptSetName;
        private PromptSet PromptSet;
        private Extension MailBox;
        /// <summary>
        /// Set when the caller's own extension needs no PIN. StartAsync then opens the options menu
        /// directly instead of the main menu.
        /// </summary>
        private bool SkipToOptions;

        /// <summary>
        /// Index into Messages of the message being played. It may reach -1 or Messages.Count, and
        /// either value ends PlayMessages.
        /// </summary>
        private int Position;

        /// <summary>
        /// Returns false only when media can't be assured or no mailbox was obtained. It returns
        /// true otherwise, including when an exit key dropped the call.
        /// </summary>
        public override async Task<bool> StartAsync()
        {
            MyCall.OnTerminated += OnTerminated;

            if (!await MyCall.AssureMedia())
                return false;

            VoiceMailPath = PS.GetRequiredParameterValue("VOICEMAILBOX_PATH");

            MailBox = await GetMailBox();
            if (MailBox == null)
                return false;

            // Disposes the mailbox extension when StartAsync exits, after all menus are done.
            // GetMailBox returns the extension undisposed so that it lives this long.
            using var box = MailBox;

            // Must run before any menu: it sets the folder paths, fills Messages for playback and
            // the options menu, and announces the counts.
            await ScanMailbox();

            if (SkipToOptions)
                await OptionsMenu();
            else
            {
                // The main menu repeats at most three times. A timeout ("") and a return from
                // completed playback each use up a round, and after three rounds BYE plays without
                // dropping the call.
                for (var i = 0; i < 3; ++i)
                {
                    var answ = await GetUserInput(new[] { "PRESSSTAR_TOPLAY", "PRESSNINE_FOROPTIONS", "TOEXIT_PRESSPOUND" }, 10, 3, 1);
                    switch (answ)
                    {
                        // PlayMessages returns false when the call was dropped or the options menu
                        // was used, so nothing is left to do here.
                        case "*":
                            if (!await PlayMessages())
                                return true;
                            break;
                        case "9":
                            await OptionsMenu();
                            return true;
                        case "":
                            break;
                        // Any other key, '#' included, plays BYE and drops the call.
                        default:
                            await ExitBye();
                            return true;
                    }
                }

                await PlayPrompt(new[] { "BYE" });
            }

            return true;
        }

        private void OnTerminated()
        {
            MyCall.Debug("TODO: ON TERMINATED");
        }

        /// <summary>
        /// Maximum digit count for extension-number entry in GetMailBox: the ENL parameter, or 3
        /// when it is missing or not an integer.
        /// </summary>
        private int ENL => int.TryParse(PS.GetParameterValue("ENL"), out var val) ? val : 3;
        private bool IsMultiCompanyMode => PS.GetParameterValue("MULTICOMPANYMODE") == "1";
        /// <summary>
        /// Dial-out is allowed only when VMDIALOUTENABLED parses to a nonzero integer. This gates
        /// DialOut and callbacks to numbers with no internal DN.
        /// </summary>
        private bool CanDialOut => int.TryParse(PS.GetParameterValue("VMDIALOUTENABLED"), out var val) && val != 0;

        /// <summary>
        /// Returns null when the DN has no membership marked primary.
        /// </summary>
        private static Group GetPrimaryGroup(DN dn) => dn.GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group;

        /// <summary>
        /// The string must match DateTimeFormat exactly, otherwise ParseExact throws a
        /// FormatException.
        /// </summary>
        private static DateTime ParseDateTime(string str) =>
            DateTime.ParseExact(str, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();

        /// <summary>
        /// Outside multi-company mode this is always true. Inside it, two DNs see each other only
        /// if they share at least one non-favorite group ID; for example, groups {5,7} and {7}
        /// share 7, so the result is true.
        /// </summary>
        private bool CanSeeEachOther(DN a, DN b)
        {
            if (!IsMultiCompanyMode)
                return true;

            var ga = a.GroupMembership.Where(x => !x.Group.IsFavorite()).Select(x => x.Group.ID).ToHashSet();
            var gb = b.GroupMembership.Where(x => !x.Group.IsFavorite()).Select(x => x.Group.ID).ToHashSet();

            return ga.Intersect(gb).Any();
        }

        /// <summary>
        /// Recording limit in seconds from MAXVOICEMAILDURATION. A missing, unparsable or zero
        /// value gives 2 minutes.
        /// </summary>
        private TimeSpan MaxVoiceMailDuration =>
            int.TryParse(PS.GetParameterValue("MAXVOICEMAILDURATION"), out var max) && max != 0
                ? TimeSpan.FromSeconds(max)
                : TimeSpan.FromMinutes(2);

        /// <summary>
        /// Falls back to the set named by the ACPRMSET parameter when no set's folder matches.
        /// PromptSetName follows whichever name was used, even when the fallback also finds no set
        /// and PromptSet stays null.
        /// </summary>
        private void InitPromptSet(DN dn)
        {
            PromptSetName = GetPromptSet(dn);
            PromptSet = PS.GetPromptSets().ExtractFirstOrDefault(x => x.Folder == PromptSetName);

            if (PromptSet == null)
            {
                var defaultSet = PS.GetParameterValue("ACPRMSET");
                PromptSet = PS.GetPromptSets().ExtractFirstOrDefault(x => x.Folder == defaultSet);
                PromptSetName = defaultSet;
            }
        }

        /// <summary>
        /// Lookup order: the call's language attribute, then the extension's PROMPTSETID, then its
        /// primary group's PROMPTSETID. May return null or empty.
        /// </summary>
        private string GetPromptSet(DN dn)
        {
            // Connection reserved attribute
            if (MyCall[LanguageAttribute] is { } lang && !string.IsNullOrEmpty(lang))
                return lang;

            var result = dn.GetPropertyValue("PROMPTSETID");
            if (string.IsNullOrEmpty(result))
                result = GetPrimaryGroup(dn)?.GetPropertyValue("PROMPTSETID");

            return result;
        }

        /// <summary>
        /// Shared handler for key presses and for timer expiry. A null timer marks the timeout
        /// call: nothing is appended and the buffer as collected completes the input. Real keys
        /// append and re-arm the inter-digit timer until maxdigits is reached or '#' is pressed.
        /// TrySetResult ignores any completion after the first.
        /// </summary>
        private void OnDTMFInput(
            char x,
            TaskCompletionSource<string> completion,
            ref string buffer,
            Timer timer,
            int interdigits,
            int maxdigits,
            bool trimDelimiter)
        {
            MyCall.Debug("Key received");
            if (timer != null)
            {
                buffer += x;

                // Example: maxdigits 10 and keys 1,2,3,#. After each digit the timer is re-armed
                // for interdigits seconds, and '#' completes with "123#", or "123" under
                // trimDelimiter.
                if (buffer.Length < maxdigits && x != EndOfInputChar)
                {
                    MyCall.Debug($"User input incomplete ({buffer.Length} keys)");
                    timer.Change(interdigits * 1000, Timeout.Infinite);
                    return;
                }
            }

            // TrimEnd removes every trailing '#', so a lone "#" becomes "" under trimDelimiter.
            if (trimDelimiter)
                buffer = buffer.TrimEnd(EndOfInputChar);

            MyCall.Debug($"User input complete ({buffer.Length} keys)");
            // Stops the timer so it cannot fire a timeout after the input has completed.
            timer?.Change(Timeout.Infinite, Timeout.Infinite);
            completion.TrySetResult(buffer);
        }

        /// <summary>
        /// Plays the prompts while listening for keys. Returns "" if no key comes within
        /// firstDigitTimeout seconds after the prompt ends. Otherwise it returns the digits
        /// collected up to maxDigits, ended early by '#' or by an inter-digit pause. The buffer is
        /// shared by the timer callback and the key handler through the closure.
        /// </summary>
        private async Task<string> GetUserInput(
            string[] prompts,
            int firstDigitTimeout = 10,
            int interDigitTimeOut = 3,
            int maxDigits = 1,
            bool trimDelimiter = false,
            PlayPromptOptions options = PlayPromptOptions.Interruptible | PlayPromptOptions.ResetCounter)
        {
            // ReSharper disable once InconsistentlySynchronizedField
            var buffer = "";
            var completion = new TaskCompletionSource<string>();

            // Created with no due time, so it fires only after Change arms it. Its callback passes
            // a null timer, which selects the timeout path in OnDTMFInput.
            using var timer = new Timer(_ =>
                OnDTMFInput(EndOfInputChar, completion, ref buffer, null, 0, 0, trimDelimiter));

            Action<char> onInput = x => OnDTMFInput(x, completion, ref buffer, timer, interDigitTimeOut, maxDigits, trimDelimiter);
            MyCall.OnDTMFInput += onInput;
            try
            {
                // Keys pressed during the prompt are already collected and may complete the result
                // before the prompt ends.
                await PlayPrompt(prompts, options);

                // The first-digit timer is armed only if nothing was pressed during the prompt.
                // Otherwise the handler has already armed the inter-digit timer or completed the
                // input.
                if (buffer.Length == 0)
                    timer.Change(firstDigitTimeout * 1000, Timeout.Infinite);

                return await completion.Task;
            }
            finally
            {
                // Unsubscribes so later keys don't reach a request that has already completed. The
                // timer is disposed by its using after this.
                MyCall.OnDTMFInput -= onInput;
            }
        }

        private Task<bool> PlayPrompt(string[] files, PlayPromptOptions options = PlayPromptOptions.Fail) =>
            MyCall.PlayPrompt(PromptSetName, files, options);

        /// <summary>
        /// True while the block time is still in the future. An expired entry is removed on this
        /// check rather than when it expires.
        /// </summary>
        private static bool IsLoginAbused(Extension ext)
        {
            var now = DateTime.UtcNow.Ticks;
            lock (FailedLoginTicks)
            {
                if (!AbusedExtensions.TryGetValue(ext.ID, out var time))
                    return false;

                if (time < now)
                {
                    AbusedExtensions.Remove(ext.ID);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Each failure stores an expiry 15 minutes ahead, after expired entries are pruned. When
        /// two unexpired failures are already stored, the third blocks the extension for 15 minutes
        /// from now instead of being stored. Example: failures at minutes 0, 1 and 2 block the
        /// extension until minute 17.
        /// </summary>
        private void FailedLoginAttempt(Extension ext)
        {
            var now = DateTime.UtcNow.Ticks;
            lock (FailedLoginTicks)
            {
                List<long> ticks;
                if (FailedLoginTicks.TryGetValue(ext.ID, out ticks))
                    ticks.RemoveAll(x => x <= now);
                else
                    ticks = FailedLoginTicks[ext.ID] = new List<long>();

                var abuseTime = DateTime.UtcNow.AddMinutes(15).Ticks;
                if (ticks.Count < 2)
                    ticks.Add(abuseTime);
                else
                    AbusedExtensions[ext.ID] = abuseTime;
            }

            // Logs a warning event for every failed attempt, with the primary group number (null
            // when there is none) and the extension number.
            PS.ReportLogEvent(
                PhoneSystem.LogEventEntryType.Warning,
                "IVR",
                50030,
                GetPrimaryGroup(ext)?.Number,
                new[] { ext.Number });
        }

        private string Caller => MyCall.Caller.CallerID;

        private PhoneSystem PS => (PhoneSystem)MyCall.PS;

        /// <summary>
        /// The extension property VOICEMAILPINAUTH decides when it is set: "0" means off, anything
        /// else on. Otherwise VMPINREQUIRED decides, where only "0" turns the PIN off.
        /// </summary>
        private bool VMPinEnabled(Extension ext)
        {
            var val = ext.GetPropertyValue("VOICEMAILPINAUTH");
            if (!string.IsNullOrEmpty(val))
                return val != "0";

            var req = PS.GetParameterValue("VMPINREQUIRED");
            return string.IsNullOrEmpty(req) || req != "0";
        }

        /// <summary>
        /// One voicemail message built from an S_VOICEMAIL record. It is bound to the flow for the
        /// mailbox, prompt set, folder and PS.
        /// </summary>
        internal class Message
        {
            private readonly SpecialMenuFlow SpecMenu;
            private readonly TimeZoneInfo TimeZone;
            public readonly Extension Box;

            public int Id { get; }
            public string StrId { get; }
            public string Caller { get; }
            public string Created { get; }

            public DateTime CreatedLocalTime { get; }

            public string FileName { get; }

            public bool IsRead { get; private set; }

            public bool IsValid { get; }

            /// <summary>
            /// A heard value of "1" marks the message read; a removed value of "1" makes it
            /// invalid, and ScanMailbox skips it. created_time must be in DateTimeFormat and is
            /// converted from UTC to the time zone of the mailbox's primary group, so that group
            /// must exist.
            /// </summary>
            public Message(SpecialMenuFlow specMenuFlow, Statistics stat)
            {
                SpecMenu = specMenuFlow;
                Box = SpecMenu.MailBox;

                Id = stat.ID;
                StrId = stat.GetName();
                Caller = stat["caller"];
                Created = stat["created_time"];
                FileName = stat["wav_file"] + ".wav";
                IsRead = stat["heard"] == "1";
                IsValid = stat["removed"] != "1";

                var grp = GetPrimaryGroup(Box);
                TimeZone = grp.GetTimeZoneInfo();
                CreatedLocalTime = TimeZoneInfo.ConvertTimeFromUtc(ParseDateTime(Created), TimeZone);
            }

            /// <summary>
            /// Returns prompt names and file paths in play order: an optional MSG_FROM with the
            /// caller number, an optional date and time, then the message audio path. The time uses
            /// a 24-hour clock only when the setting is Hours24.
            /// </summary>
            public List<string> GetPlaybackSequence()
            {
                var result = new List<string>();

                if (Box.VMPlayCallerID)
                {
                    result.Add("MSG_FROM");
                    result.Add("###" + Caller);
                }

                if (Box.VMPlayMsgDateTime != VMPlayMsgDateTimeType.None)
                {
                    var altNum = SpecMenu.PromptSet?.UseAlternateNumberPronunciation ?? false;
                    result.Add("TIME_IS");
                    ReadDate(CreatedLocalTime, result, altNum);
                    // Plays between the spoken date and the spoken time.
                    result.Add("Empty.wav");
                    ReadTime(CreatedLocalTime, result, altNum, Box.VMPlayMsgDateTime == VMPlayMsgDateTimeType.Hours24);
                }

                result.Add(Path.Combine(SpecMenu.VoiceMailBoxFolder, FileName));

                return result;
            }

            /// <summary>
            /// Compares against today's local midnight. A message at or after it gives TODAY; one
            /// after yesterday's midnight gives YESTERDAY. Otherwise month and day are spoken (day
            /// first with the alternate pronunciation), and the year only when it differs from the
            /// current year.
            /// </summary>
            private void ReadDate(DateTime date, List<string> prompts, bool altNum)
            {
                var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZone).Date;
                var yesterday = today.AddDays(-1);

                if (date >= today)
                {
                    prompts.Add("TODAY");
                    return;
                }

                if (date >= yesterday)
                {
                    prompts.Add("YESTERDAY");
                    return;
                }

                if (!altNum)
                {
                    SayMonth(prompts, date.Month);
                    SayOrdinal(prompts, date.Day, altNum);
                }
                else
                {
                    SayOrdinal(prompts, date.Day, altNum);
                    SayMonth(prompts, date.Month);
                }

                if (date.Year != today.Year)
                    SayYear(prompts, date.Year, altNum);
            }

            /// <summary>
            /// Standard 24-hour examples: 14:05 gives NUM_14, TM_OU, NUM_5; 14:00 gives NUM_14,
            /// TM_OCLOCK; 00:07 gives NUM_7, TM_MINUTES, TM_PAST, TM_MIDNIGHT; 00:00 gives
            /// TM_MIDNIGHT alone.
            /// </summary>
            private void ReadTime(DateTime time, List<string> p, bool altNum, bool format24)
            {
                if (!altNum)
                {
                    if (format24)
                    {
                        if (time.Hour > 0)
                            SayNumber(p, time.Hour, altNum);
                        if (time.Minute > 0)
                        {
                            if (time.Minute < 10 && time.Hour > 0)
                                p.Add("TM_OU");
                            SayNumber(p, time.Minute, altNum);
                            if (time.Hour == 0)
                            {
                                p.Add(time.Minute == 1 ? "TM_MINUTE" : "TM_MINUTES");
                                p.Add("TM_PAST");
                            }
                        }
                        else if (time.Hour > 0)
                            p.Add("TM_OCLOCK");

                        if (time.Hour == 0)
                            p.Add("TM_MIDNIGHT");
                    }
                    else
                    {
                        // Hour 0 becomes 12, and hours 13–23 lose 12; hours before 12 are AM.
                        // 15:30 gives NUM_3, NUM_30, TM_PM, and 00:04 gives NUM_12, TM_OU, NUM_4,
                        // TM_AM.
                        var am = time.Hour < 12;
                        var hr = time.Hour;
                        if (hr == 0)
                            hr = 12;
                        else if (hr > 12)
                            hr -= 12;
                        SayNumber(p, hr, altNum);
                        if (time.Minute > 0)
                        {
                            if (time.Minute < 10)
                                p.Add("TM_OU");
                            SayNumber(p, time.Minute, altNum);
                        }

                        p.Add(am ? "TM_AM" : "TM_PM");
                    }
                }
                else
                {
                    // Alternate pronunciation: hour, TM_OCLOCK, then minutes if nonzero, with no
                    // TM_OU. The 12-hour form adds AM or PM at the end.
                    if (format24)
                    {
                        SayNumber(p, time.Hour, altNum);
                        p.Add("TM_OCLOCK");
                        if (time.Minute > 0)
                            SayNumber(p, time.Minute, altNum);
                    }
                    else
                    {
                        var ampm = time.Hour < 12 ? "TM_AM" : "TM_PM";
                        var hr = time.Hour;
                        if (hr == 0)
                            hr = 12;
                        else if (hr > 12)
                            hr -= 12;
                        SayNumber(p, hr, altNum);
                        p.Add("TM_OCLOCK");
                        if (time.Minute > 0)
                            SayNumber(p, time.Minute, altNum);
                        p.Add(ampm);
                    }
                }
            }

            /// <summary>
            /// In the standard reading, when the last digit of the hundreds part is nonzero, the
            /// year is split in two: 1999 gives NUM_19, NUM_90+, NUM_9, and 1905 gives NUM_19,
            /// TM_OU, NUM_5. Otherwise the whole number is spoken: 2005 gives NUM_2, NUM_THSND,
            /// NUM_AND, NUM_5.
            /// </summary>
            private void SayYear(List<string> prompts, int year, bool altNum)
            {
                if (!altNum)
                {
                    var hundreds = year / 100;
                    if (hundreds % 10 != 0)
                    {
                        SayNumber(prompts, hundreds, altNum);
                        if (year % 100 < 10)
                        {
                            prompts.Add("TM_OU");
                            SayNumber(prompts, year % 10, altNum);
                        }
                        else
                            SayNumber(prompts, year % 100, altNum);
                    }
                    else
                        SayNumber(prompts, year, altNum);
                }
                else
                    SayNumber(prompts, year, altNum);
            }

            /// <summary>
            /// The month number is padded to two digits, so 3 gives TM_MON_03.
            /// </summary>
            private void SayMonth(List<string> prompts, int month) => prompts.Add($"TM_MON_{month:D2}");

            /// <summary>
            /// Builds a cardinal number, recursing for the millions and thousands groups, each
            /// below 1000. NUM_AND follows a millions or thousands group when a remainder is left,
            /// but not hundreds alone. 1234 gives NUM_1, NUM_THSND, NUM_2, NUM_HNDR, NUM_AND,
            /// NUM_30+, NUM_4, while 105 gives NUM_1, NUM_HNDR, NUM_5.
            /// </summary>
            private void SayNumber(List<string> prompts, int num, bool altNum)
            {
                if (num == 0)
                    prompts.Add("NUM_0");
                else
                {
                    var hasZ = false;
                    if (num >= 1000000)
                    {
                        SayNumber(prompts, num / 1000000 % 1000, altNum);
                        prompts.Add("NUM_MLN");
                        num %= 1000000;
                        hasZ = true;
                    }

                    if (num >= 1000)
                    {
                        SayNumber(prompts, num / 1000 % 1000, altNum);
                        prompts.Add("NUM_THSND");
                        num %= 1000;
                        hasZ = true;
                    }

                    if (num >= 100)
                    {
                        var hun = num / 100;
                        prompts.Add($"NUM_{hun}");
                        prompts.Add("NUM_HNDR");
                        num %= 100;
                    }

                    if (hasZ && num > 0)
                        prompts.Add("NUM_AND");
                    if (num > 0 && num < 20)
                        prompts.Add($"NUM_{num}");
                    else if (num >= 20)
                    {
                        var u = num % 10;
                        var tens = num - u;
                        // Standard order is the tens prompt with '+' and then the unit, so 42
                        // gives NUM_40+, NUM_2. Alternate order is unit, NUM_AND, tens, so 42
                        // gives NUM_2, NUM_AND, NUM_40.
                        if (!altNum)
                        {
                            if (u > 0)
                            {
                                prompts.Add($"NUM_{tens}+");
                                prompts.Add($"NUM_{u}");
                            }
                            else
                                prompts.Add($"NUM_{tens}");
                        }
                        else
                        {
                            if (u > 0)
                            {
                                prompts.Add($"NUM_{u}");
                                prompts.Add("NUM_AND");
                            }

                            prompts.Add($"NUM_{tens}");
                        }
                    }
                }
            }

            /// <summary>
            /// Works like SayNumber, but the last word takes the _O form while higher groups stay
            /// cardinal. Round tens up to 30 take _O; larger round tens stay cardinal. Day 21 gives
            /// NUM_20+, NUM_1_O in standard order and NUM_1_O, NUM_AND, NUM_20_O in alternate
            /// order; day 30 gives NUM_30_O.
            /// </summary>
            private void SayOrdinal(List<string> prompts, int num, bool altNum)
            {
                if (num == 0)
                    prompts.Add("NUM_0");
                else
                {
                    var hasZ = false;
                    if (num >= 1000000)
                    {
                        SayNumber(prompts, num / 1000000 % 1000, altNum);
                        prompts.Add("NUM_MLN");
                        num %= 1000000;
                        hasZ = true;
                    }

                    if (num >= 1000)
                    {
                        SayNumber(prompts, num / 1000 % 1000, altNum);
                        prompts.Add("NUM_THSND");
                        num %= 1000;
                        hasZ = true;
                    }

                    if (num >= 100)
                    {
                        var hun = num / 100;
                        prompts.Add($"NUM_{hun}");
                        prompts.Add("NUM_HNDR");
                        num %= 100;
                    }

                    if (hasZ && num > 0)
                        prompts.Add("NUM_AND");
                    if (num > 0 && num < 20)
                        prompts.Add($"NUM_{num}_O");
                    else if (num >= 20)
                    {
                        var u = num % 10;
                        var tens = num - u;
                        if (!altNum)
                        {
                            if (u > 0)
                            {
                                prompts.Add($"NUM_{tens}+");
                                prompts.Add($"NUM_{u}_O");
                            }
                            else
                            {
                                if (tens <= 30)
                                    prompts.Add($"NUM_{tens}_O");
                                else
                                    prompts.Add($"NUM_{tens}");
                            }
                        }
                        else
                        {
                            if (u > 0)
                            {
                                prompts.Add($"NUM_{u}_O");
                                prompts.Add("NUM_AND");
                            }

                            if (tens <= 30)
                                prompts.Add($"NUM_{tens}_O");
                            else
                                prompts.Add($"NUM_{tens}");
                        }
                    }
                }
            }

            /// <summary>
            /// Writes nothing if the message is already read. Otherwise it opens the record by
            /// StrId, clears the loaded values, sets heard and heard_time and writes with
            /// update(true). IsRead is set afterwards, so replaying the message writes only once.
            /// </summary>
            public void MarkRead()
            {
                if (IsRead)
                    return;

                using var stat = SpecMenu.PS.CreateStatistics(StatName, StrId);
                stat.clearall();
                stat["heard"] = "1";
                stat["heard_time"] = DateTime.UtcNow.ToString(DateTimeFormat);
                stat.update(true);
                IsRead = true;
            }

            /// <summary>
            /// Removes only the statistics record; the audio file stays in place.
            /// </summary>
            public void Delete()
            {
                using var stat = SpecMenu.PS.CreateStatistics(StatName, StrId);
                stat.Delete();
            }

            /// <summary>
            /// Creates a new record named "&lt;dest number&gt;/&lt;wav name&gt;" that copies the
            /// original's fields and adds the forwarding details, and returns the update result.
            /// The caller must copy the audio file first, as ForwardMessage does.
            /// </summary>
            public bool ForwardTo(Extension dest)
            {
                using (var orig = SpecMenu.PS.CreateStatistics(StatName, StrId))
                {
                    var origName = orig["wav_file"];
                    using var dup = SpecMenu.PS.CreateStatistics(StatName, dest.Number + "/" + origName);

                    dup["callee"] = dest.Number;
                    dup["caller"] = orig["caller"];
                    dup["caller_name"] = orig["caller_name"];
                    dup["duration"] = orig["duration"];
                    dup["created_time"] = orig["created_time"];
                    dup["wav_file"] = origName;
                    dup["transcription"] = orig["transcription"];
                    dup["forwarded_by"] = Box.Number;
                    dup["forwarded_to"] = dest.Number;
                    dup["forwarded_time"] = DateTime.UtcNow.ToString(DateTimeFormat);

                    return dup.update(true);
                }
            }
        }

        /// <summary>
        /// The first try uses the caller's own number and later tries use an entered number, for up
        /// to extensionAttempts tries while the mode is Normal. A non-extension DN plays
        /// EXTNOTFOUND, which stays silent when the caller's number has no DN on the first try.
        /// Returns the extension undisposed on success, or null after BYE, a block, or too many
        /// wrong PINs.
        /// </summary>
        private async Task<Extension> GetMailBox(int extensionAttempts = 3, int pinAttempts = 3)
        {
            var user = Caller;
            for (var attempt = 0; attempt < extensionAttempts && ExecutionMode == ScriptExecutionMode.Normal; ++attempt)
            {
                var dn = PS.GetDNByNumber(user);
                if (dn != null)
                {
                    if (dn is Extension ext)
                    {
                        InitPromptSet(ext);
                        // The PIN check is skipped only for the caller's own extension.
                        if (user == Caller && !VMPinEnabled(ext))
                        {
                            // When there's no password required
                            // go straight to the options menu.
                            SkipToOptions = true;
                            return ext;
                        }

                        if (user != Caller && !ext.VMEnabled)
                            await PlayPrompt(new[] { "VMLDSBL" });
                        else
                        {
                            // Ends on a correct PIN, a block, the pinAttempts-th wrong PIN, a lone
                            // '#', or a mode change. Outside multi-company mode a lone '#' is not
                            // a failure and goes back to asking for the extension number; inside
                            // it, '#' is checked like an empty PIN.
                            for (var tries = 0; ExecutionMode == ScriptExecutionMode.Normal; ++tries)
                            {
                                // Checked before each prompt, so an extension blocked by failures
                                // on other calls is refused at once.
                                if (IsLoginAbused(ext))
                                {
                                    await PlayPrompt(new[] { "ACCBLOCKED", "TRYLATER" });
                                    dn.Dispose();
                                    return null;
                                }

                                // Read without trimDelimiter, so '#' stays in the string. A
                                // timeout returns "" and is then checked like an empty PIN.
                                var pin = await GetUserInput(new[] { "PLSENTER", "PIN", "THENPRESPND" }, 10, 3, 10);
                                if (pin == EndOfInputChar + "" && !IsMultiCompanyMode)
                                    break;

                                // TrimEnd removes the '#', so the entry "1234#" matches the PIN
                                // 1234.
                                if (pin.TrimEnd(EndOfInputChar) == ext.VMPIN)
                                    return ext;

                                FailedLoginAttempt(ext);
                                await PlayPrompt(new[] { "INVPIN" });
                                if (tries == pinAttempts - 1)
                                {
                                    await PlayPrompt(new[] { "ACCDND", "BYE" });
                                    dn.Dispose();
                                    return null;
                                }
                            }
                        }
                    }
                    else
                        await PlayPrompt(new[] { "EXTNOTFOUND" });

                    // Releases any DN that was not returned before the next number is asked for.
                    dn.Dispose();
                }
                else if (attempt != 0)
                    await PlayPrompt(new[] { "EXTNOTFOUND" });

                user = await GetUserInput(new[] { "PLSENTER", "EXTNUM" }, 10, 3, ENL);
            }

            await PlayPrompt(new[] { "BYE" });
            return null;
        }

        private string GetVoicemailFolder(string user) =>
            Path.Combine(VoiceMailPath, "Extensions", user);

        private string GetVoicemailDataFolder(string user) =>
            Path.Combine(VoiceMailPath, "Data", user);

        /// <summary>
        /// Rebuilds Messages from the records whose callee equals the mailbox number, resets
        /// Position and announces the counts; option 6 calls it again. The sort puts unread first,
        /// then orders by descending ordinal comparison of created_time, which is newest first
        /// because of DateTimeFormat.
        /// </summary>
        private async Task ScanMailbox()
        {
            VoiceMailBoxFolder = GetVoicemailFolder(MailBox.Number);
            VoiceMailDataFolder = GetVoicemailDataFolder(MailBox.Number);

            Messages.Clear();
            Position = 0;
            using var stats = PS.InitializeStatistics(StatName).GetDisposer(x =>
                x["callee"] == MailBox.Number);

            var unreadCount = 0;
            var readCount = 0;

            foreach (var stat in stats)
            {
                var msg = new Message(this, stat);
                if (!msg.IsValid)
                    continue;

                Messages.Add(msg);

                if (msg.IsRead)
                    ++readCount;
                else
                    ++unreadCount;
            }

            // Sorting unread first, then newer first
            Messages.Sort((a, b) => a.IsRead || !b.IsRead
                ? !a.IsRead || b.IsRead
                    ? -string.CompareOrdinal(a.Created, b.Created)
                    : 1
                : -1);

            // Counts are passed as entries prefixed with '#'. Example: two unread and one read
            // give YAHV, #2, NEW_MSGS, followed by AND, #1, OLD, MSG.
            if (unreadCount > 0)
                await PlayPrompt(new[] { "YAHV", $"#{unreadCount}", unreadCount == 1 ? "NEW_MSG" : "NEW_MSGS" });
            else
                await PlayPrompt(new[] { "YAHVNO", readCount == 0 ? "MSGS" : "NEW_MSGS" });

            if (readCount > 0)
                await PlayPrompt(new[] { "AND", $"#{readCount}", "OLD", readCount == 1 ? "MSG" : "MSGS" });
        }

        private async Task ExitBye()
        {
            await PlayPrompt(new[] { "BYE" });
            // Drops the call after the farewell; callers stop prompting once this has run.
            MyCall.Drop();
        }

        /// <summary>
        /// False once the call was dropped (exit key here or in the options menu), so callers stop
        /// prompting.
        /// </summary>
        private async Task<bool> PlayMessages()
        {
            // Playback always restarts at the first message, which is the newest unread one.
            Position = 0;
            while (Position >= 0 && Position < Messages.Count)
            {
                var msg = Messages[Position];
                var prompts = msg.GetPlaybackSequence();
                // Marked before playing, so a message counts as read even if the caller leaves
                // during playback.
                msg.MarkRead();
                // The keys collected here are discarded. A first-digit timeout of 1 means the
                // playback menu follows one second after the message ends.
                await GetUserInput(prompts.ToArray(), 1);

                // Menu keys: 0 next, 1 previous, 2 replay, 3 delete, 4 call back, 5 forward, 9
                // options, '#' exit; other keys and timeouts repeat the menu. Keys 2–5 leave
                // Position unchanged, so the current message replays, or the next one after a
                // delete.
                string ans;
                do
                {
                    ans = await GetUserInput(new[] { "PLAYBACK_MENU" });

                    if (ans == "0")
                    {
                        ++Position;
                        break;
                    }

                    if (ans == "1")
                    {
                        // At the first message Position becomes -1, which ends the loop with
                        // ENDOFMSGS.
                        --Position;
                        break;
                    }

                    if (ans == "2")
                        break;

                    if (ans == "3")
                    {
                        await DeleteMessage(msg);
                        break;
                    }

                    if (ans == "4")
                    {
                        await CallBack(msg);
                        break;
                    }

                    if (ans == "5")
                    {
                        await ForwardMessage(msg);
                        break;
                    }

                    if (ans == "9")
                    {
                        await OptionsMenu();
                        return false;
                    }
                } while (ans != EndOfInputChar + "");
                if (ans == EndOfInputChar + "")
                {
                    await ExitBye();
                    return false;
                }
            }

            await PlayPrompt(new[] { "ENDOFMSGS" });
            return true;
        }

        /// <summary>
        /// Only '*' confirms. RemoveAt(Position) slides the next message into the slot that
        /// PlayMessages plays next; after deleting the last message, Position equals Count and
        /// playback ends.
        /// </summary>
        private async Task DeleteMessage(Message msg)
        {
            var confirm = await GetUserInput(new[] { "TODLTMSG", "CONFIRM" });
            if (confirm == "*")
            {
                msg.Delete();
                await PlayPrompt(new[] { "DELETED" });
                Messages.RemoveAt(Position);
            }
            else
                await PlayPrompt(new[] { "CANCELLED", "NOACTPERF" });
        }

        /// <summary>
        /// When the caller's number is an internal DN the call is routed there. Otherwise it is
        /// routed as an external PSTN number, and only when dial-out is enabled. The DN is disposed
        /// after routing is awaited.
        /// </summary>
        private async Task CallBack(Message msg)
        {
            using var dn = PS.GetDNByNumber(msg.Caller);

            if (!CanDialOut && dn == null)
            {
                await PlayPrompt(new[] { "FORBIDDEN" });
                return;
            }

            var dest = dn != null
                ? new DestinationStruct(dn)
                : new DestinationStruct(DestinationType.PstnSubscriber, null, msg.Caller);
            await CallControlAPI.RouteToAsync(MyCall, dest);
        }

        /// <summary>
        /// Accepts up to 20 digits with the trailing '#' removed; a timeout or lone '#' returns
        /// silently. Exactly one result prompt plays, set by the first check that applies: unknown
        /// or not visible gives EXTNOTFOUND, own mailbox gives NOMSGSTOFWD, disabled gives
        /// EXTNOTENAB, voicemail off gives VMLDSBL.
        /// </summary>
        private async Task ForwardMessage(Message msg)
        {
            var dialstring = await GetUserInput(new[] { "ENTEREXT_FWDVMAIL" }, trimDelimiter: true, maxDigits: 20);
            if (dialstring == "")
                return;

            var error = "EXTNOTFOUND";
            using var dn = PS.GetDNByNumber(dialstring);
            var dest = dn as Extension;
            if (dest != null && CanSeeEachOther(msg.Box, dest))
            {
                if (dest.Number == MailBox.Number)
                    error = "NOMSGSTOFWD";
                else if (!dest.Enabled)
                    error = "EXTNOTENAB";
                else if (!dest.VMEnabled)
                    error = "VMLDSBL";
                else
                {
                    try
                    {
                        // Creates the destination folder if needed, and the copy overwrites a
                        // same-named file there. Any file or record failure is logged and reported
                        // as NOMSGSTOFWD.
                        var destFolderPath = GetVoicemailFolder(dialstring);
                        if (!Directory.Exists(destFolderPath))
                            Directory.CreateDirectory(destFolderPath);

                        var sourceName = Path.Combine(VoiceMailBoxFolder, msg.FileName);
                        var destName = Path.Combine(destFolderPath, msg.FileName);
                        File.Copy(sourceName, destName, true);
                        if (msg.ForwardTo(dest))
                            error = "MSGFWDED";
                        else
                            error = "NOMSGSTOFWD";
                    }
                    catch (Exception ex)
                    {
                        MyCall.Warn("ForwardMessage: " + ex.Message);
                        error = "NOMSGSTOFWD";
                    }
                }
            }

            await PlayPrompt(new[] { error });
        }

        /// <summary>
        /// Loops until '#' drops the call or PlayMessages returns false. Timeouts and unmapped keys
        /// such as 0 or 2 re-prompt, and every action returns here afterwards.
        /// </summary>
        private async Task OptionsMenu()
        {
            string act;
            for (;;)
            {
                act = await GetUserInput(new[] { "OPTIONS_MENU" });
                if (act == null || act.Length != 1)
                    continue;
                switch (act[0])
                {
                    case '1':
                        await SetProfile();
                        break;
                    case '3':
                        await DialOut();
                        break;
                    case '4':
                        await DeleteAllReadMessages();
                        break;
                    case '5':
                        await SelfIdMessage();
                        break;
                    case '6':
                        // Reloads the mailbox to pick up new messages and announces the counts
                        // again.
                        await ScanMailbox();
                        break;
                    case '7':
                        await ChangePIN();
                        break;
                    case '8':
                        await ChangeGreeting();
                        break;
                    case '*':
                        if (!await PlayMessages())
                            return;
                        break;
                    case EndOfInputChar:
                        await ExitBye();
                        return;
                }
            }
        }

        /// <summary>
        /// Re-prompts until 1–5 is chosen, or returns unchanged on '#'. The profile is looked up by
        /// name among the mailbox's forwarding profiles, and any failure while setting or saving
        /// plays OPFAIL.
        /// </summary>
        private async Task SetProfile()
        {
            string profile, wav;
            for (;;)
            {
                var num = await GetUserInput(new[] { "STATUS_MENU" });
                if (num == EndOfInputChar + "")
                    return;
                (profile, wav) = num switch
                {
                    "1" => ("Available", "ST_AVAILABLE_SET"),
                    "2" => ("Away", "ST_AWAY_SET"),
                    "3" => ("Out of office", "ST_OUTOFFICE_SET"),
                    "4" => ("Custom 1", "ST_CUSTOM1_SET"),
                    "5" => ("Custom 2", "ST_CUSTOM2_SET"),
                    _ => (null, null)
                };
                if (profile != null && wav != null)
                    break;
            }

            try
            {
                MailBox.CurrentProfile = MailBox.FwdProfiles.FirstOrDefault(x => x.Name == profile);
                MailBox.Save();
                await PlayPrompt(new[] { wav });
            }
            catch
            {
                await PlayPrompt(new[] { "OPFAIL" });
            }
        }

        /// <summary>
        /// Accepts up to 25 digits with '#' trimmed and returns on empty input. Internal numbers go
        /// to their DN and anything else is routed as a PSTN number.
        /// </summary>
        private async Task DialOut()
        {
            if (!CanDialOut)
            {
                await PlayPrompt(new[] { "FORBIDDEN" });
                return;
            }

            var number = await GetUserInput(
                new[] { "PLSENTER", "NUMBER_ENT", "THENPRESPND" },
                trimDelimiter: true,
                maxDigits: 25);
            if (string.IsNullOrEmpty(number))
                return;

            using var dn = PS.GetDNByNumber(number);
            var dest = dn != null
                ? new DestinationStruct(dn)
                : new DestinationStruct(DestinationType.PstnSubscriber, null, number);
            await CallControlAPI.RouteToAsync(MyCall, dest);
        }

        /// <summary>
        /// '*' deletes, '#' cancels, and anything else, a timeout included, asks again. Unread
        /// messages are kept. Position resets to 0 because the removals shift the indices.
        /// </summary>
        private async Task DeleteAllReadMessages()
        {
            for (;;)
            {
                var confirm = await GetUserInput(new[] { "TODLTREADMSGS", "CONFIRM" });
                if (confirm == "*")
                {
                    var read = Messages.Where(m => m.IsRead).ToArray();
                    if (read.Length == 0)
                    {
                        await PlayPrompt(new[] { "NOMSGSTODEL" });
                        break;
                    }

                    Position = 0;
                    foreach (var msg in read)
                    {
                        Messages.Remove(msg);
                        msg.Delete();
                    }

                    var count = read.Length;
                    await PlayPrompt(new[] { $"#{count}", count == 1 ? "MSG" : "MSGS", "DELETED" });
                    break;
                }

                if (confirm == EndOfInputChar + "")
                {
                    await PlayPrompt(new[] { "CANCELLED", "NOACTPERF" });
                    break;
                }
            }
        }

        /// <summary>
        /// Records into filename until '#' is pressed or MaxVoiceMailDuration elapses, whichever
        /// comes first; TrySetResult makes the second trigger harmless. The key handler is removed
        /// before recording stops.
        /// </summary>
        private async Task RecordMessage(string filename, string msg)
        {
            await PlayPrompt(new[] { "RECYA", msg, "THENPRESPND", "BEEP" }, PlayPromptOptions.Interruptible);
            await MyCall.StartRecording(filename);

            TaskCompletionSource completion = new TaskCompletionSource();
            Action<char> onInput = x =>
            {
                if (x == EndOfInputChar)
                    completion?.TrySetResult();
            };
            MyCall.OnDTMFInput += onInput;
            using var cancelRecTimer = new Timer(_ => completion?.TrySetResult(), null, MaxVoiceMailDuration, Timeout.InfiniteTimeSpan);

            await completion.Task;
            MyCall.OnDTMFInput -= onInput;
            MyCall.StopRecording(false);
        }

        /// <summary>
        /// Records into a temporary file next to the saved one, so the saved recording stays until
        /// 0 confirms, and Move then overwrites it. Top menu: 0 record, 1 delete saved, 2 play
        /// saved (Empty.wav if none), timeout or '#' leave; other keys re-prompt.
        /// </summary>
        private async Task SelfIdMessage()
        {
            var savedSelfLocation = Path.Combine(VoiceMailDataFolder, SELF_ID_WAV);
            var tmpSelfLocation = savedSelfLocation + ".tmp.wav";
            for (;;)
            {
                var actionNum = await GetUserInput(new[] { "TORECNEW", "MSG_SELFID", "MSGREC_MNU2" });
                switch (actionNum)
                {
                    case "0":
                        // This loop is left only by return, so case "0" never runs into case "1".
                        // The inner while ends only when 1 asks to record again.
                        for (;;)
                        {
                            await RecordMessage(tmpSelfLocation, "MSG_SELFID");

                            var recordAgain = false;
                            while (!recordAgain)
                            {
                                var saveMsgConfirm = await GetUserInput(new[] { "SAVMSGCNFRM" });
                                // 0 saves, 1 records again, 2 plays the new take, and a timeout or
                                // '#' discards the temporary file. Other keys ask again.
                                switch (saveMsgConfirm)
                                {
                                    case "0":
                                        try
                                        {
                                            File.Move(tmpSelfLocation, savedSelfLocation, true);
                                            await PlayPrompt(new[] { "YOUR", "MSG_SELFID", "SAVED" });
                                        }
                                        catch
                                        {
                                            await PlayPrompt(new[] { "OPFAIL" });
                                        }

                                        return;
                                    case "1":
                                        recordAgain = true; // Next iteration of external loop
                                        break;
                                    case "" or "#":
                                        await PlayPrompt(new[] { "NOSVDMSGS" });
                                        try
                                        {
                                            File.Delete(tmpSelfLocation);
                                        }
                                        catch
                                        {
                                            // ignored
                                        }

                                        return;
                                    case "2":
                                        await PlayPrompt(new[] { tmpSelfLocation });
                                        break; // prompt again
                                }
                            }
                        }

                    case "1":
                    {
                        if (File.Exists(savedSelfLocation))
                        {
                            File.Delete(savedSelfLocation);
                            await PlayPrompt(new[] { "MSGDLTD" });
                        }
                        else
                            await PlayPrompt(new[] { "NOACTPERF" });

                        break;
                    }
                    case "2":
                        if (File.Exists(savedSelfLocation))
                            await PlayPrompt(new[] { savedSelfLocation });
                        else
                            await PlayPrompt(new[] { "Empty.wav" });
                        break;
                    case "" or "#":
                        return;
                }
            }
        }

        /// <summary>
        /// Follows the same record-and-confirm flow as SelfIdMessage for the greeting file, and
        /// saving also updates greetings.xml. Only '#' leaves the top menu, while a timeout
        /// re-prompts. Key 1 deletes the custom greeting, clears its XML entry and returns.
        /// </summary>
        private async Task ChangeGreeting()
        {
            var greetingLocation = Path.Combine(VoiceMailDataFolder, GREETING_WAV);
            var tmpGreetingLocation = greetingLocation + ".tmp.wav";
            for (;;)
            {
                var actionNum = await GetUserInput(new[] { "TORECNEW", "MSG_GRT", "MSGREC_MNU" });
                switch (actionNum)
                {
                    case "#":
                        return;
                    case "0":
                        for (;;)
                        {
                            await RecordMessage(tmpGreetingLocation, "MSG_GRT");

                            var recordAgain = false;
                            while (!recordAgain)
                            {
                                var saveMsgConfirm = await GetUserInput(new[] { "SAVMSGCNFRM" });
                                switch (saveMsgConfirm)
                                {
                                    case "0":
                                        try
                                        {
                                            File.Move(tmpGreetingLocation, greetingLocation, true);
                                            // Runs inside the same try as the move, so a failed
                                            // XML write also plays OPFAIL even though the file was
                                            // already moved.
                                            SaveGreeting(GREETING_WAV);
                                            await PlayPrompt(new[] { "YOUR", "MSG_GRT", "SAVED" });
                                        }
                                        catch
                                        {
                                            await PlayPrompt(new[] { "OPFAIL" });
                                        }

                                        return;
                                    case "1":
                                        recordAgain = true; // Next iteration of external loop
                                        break;
                                    case "" or "#":
                                        await PlayPrompt(new[] { "NOSVDMSGS" });
                                        try
                                        {
                                            File.Delete(tmpGreetingLocation);
                                        }
                                        catch
                                        {
                                            // ignored
                                        }

                                        return;
                                    case "2":
                                        await PlayPrompt(new[] { tmpGreetingLocation });
                                        break; // prompt again
                                }
                            }
                        }

                    case "1":
                        try
                        {
                            File.Delete(greetingLocation);
                        }
                        catch
                        {
                            //ignored
                        }

                        // Not wrapped in a try, so an exception from SaveGreeting here leaves
                        // ChangeGreeting.
                        SaveGreeting("");
                        await PlayPrompt(new[] { "STDMSGRST" });
                        return;
                    case "2":
                        if (File.Exists(greetingLocation))
                            await PlayPrompt(new[] { greetingLocation });
                        else
                            await PlayPrompt(new[] { "RECYAMSG" });
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the file attribute of the greeting element whose profile is "default", creating it
        /// if missing and keeping other elements. Any failure while loading or searching (missing
        /// file, invalid XML, no root) replaces the document with a declaration, an "overrides"
        /// root and a single default greeting. The Save call sits outside the try.
        /// </summary>
        private void SaveGreeting(string file)
        {
            string xmlGreetingsPath = Path.Combine(VoiceMailDataFolder, "greetings.xml");
            XmlDocument xmlGreetings = new XmlDocument();

            try
            {
                xmlGreetings.Load(xmlGreetingsPath);

                XmlElement xmlRoot = xmlGreetings.DocumentElement;
                // Searches all descendants of the root, and the first element with profile
                // "default" is used.
                XmlNodeList greetingsList = xmlRoot.GetElementsByTagName("greeting");
                XmlElement xmlSelectedGreeting = null;

                for (int i = 0; i < greetingsList.Count; ++i)
                {
                    XmlElement xmlCurrentGreeting = greetingsList[i] as XmlElement;
                    if (xmlCurrentGreeting != null && xmlCurrentGreeting.GetAttribute("profile") == "default")
                    {
                        xmlSelectedGreeting = xmlCurrentGreeting;
                        break;
                    }
                }

                if (xmlSelectedGreeting == null)
                {
                    xmlSelectedGreeting = xmlGreetings.CreateElement("greeting");
                    xmlRoot.AppendChild(xmlSelectedGreeting);
                }

                xmlSelectedGreeting.SetAttribute("profile", "default");
                xmlSelectedGreeting.SetAttribute("file", file);
            }
            catch
            {
                xmlGreetings = new XmlDocument();

                // A fresh document has no root, so this is null and InsertBefore puts the
                // declaration in as the first node.
                XmlElement root = xmlGreetings.DocumentElement;

                XmlDeclaration xmldecl;
                xmldecl = xmlGreetings.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlGreetings.InsertBefore(xmldecl, root);

                XmlElement xmlRoot = xmlGreetings.CreateElement("overrides");
                xmlGreetings.AppendChild(xmlRoot);

                XmlElement xmlNewGreeting = xmlGreetings.CreateElement("greeting");
                xmlNewGreeting.SetAttribute("profile", "default");
                xmlNewGreeting.SetAttribute("file", file);
                xmlRoot.AppendChild(xmlNewGreeting);
            }

            xmlGreetings.Save(xmlGreetingsPath);
        }

        /// <summary>
        /// Accepts up to 10 digits with '#' trimmed, reads the PIN back, and saves only on '*'.
        /// Cancel, timeout and failure all end with NOACTPERF, and a failure plays OPFAIL before
        /// it.
        /// </summary>
        private async Task ChangePIN()
        {
            var newPin = await GetUserInput(new[] { "PLSENTER", "NEW_PIN_CODE", "THENPRESPND" }, maxDigits: 10, trimDelimiter: true);
            if (newPin != "")
            {
                await PlayPrompt(new[] { "YOUR", "NEW_PIN_CODE", "IS", "###" + newPin });
                var saveMsgConfirm = await GetUserInput(new[] { "TO_SAVE", "CONFIRM" });
                if (saveMsgConfirm == "*")
                {
                    try
                    {
                        MailBox.VMPIN = newPin;
                        MailBox.Save();
                        await PlayPrompt(new[] { "NEW_PIN_CODE", "SAVED" });
                        return;
                    }
                    catch
                    {
                        await PlayPrompt(new[] { "OPFAIL" });
                    }
                }
            }

            await PlayPrompt(new[] { "NOACTPERF" });
        }
    }
}
