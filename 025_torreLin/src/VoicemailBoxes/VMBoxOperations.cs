/*
 * Turns voicemail box changes into notification e-mails. VMBoxWatcher records which top-level box
 * folders had XML files created, changed, deleted or renamed, and signals an event that a caller
 * waits on before draining the folder names with GetUpdatedDirs. ExtInfo gathers the recipients,
 * names, language, time zone and mail template of a box owner. NotificationTemplate merges that
 * data and the message statistics into the sender name, subject and body, and EmailNotif hands the
 * result to the mail sender. Delay holds a clamped back-off value for retries.
 */
using _torreLin.TifToPDF;
using BitMiracle.LibTiff.Classic;
using GenericUtilsNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Mail;
using ExtensionUtils;
using System.Security.Cryptography;

using System.Threading;

namespace _torreLin.VoicemailBoxes
{
    /// <summary>
    /// Essential structure for delaying execution and periodic retries
    /// </summary>
    class Delay
    {
        /// <summary>
        /// This is the running total that Modify changes, kept within [_min, _max].
        /// </summary>
        int _val;
        int _min;
        int _max;
        /// <summary>
        /// Get returns this value, which stays at 1000 until the first Modify.
        /// </summary>
        int _delay;

        public Delay()
        {
            _val = _min = _max = 0;
            _delay = 1000;
        }

        /// <summary>
        /// Adds v to the running total and clamps it. A negative v then resets the delay to the
        /// minimum, and any other v sets it to the total. With bounds 100..1000, Modify(300) gives
        /// 300 and Modify(800) clamps to 1000. Modify(-50) then leaves the total at 950 but returns
        /// the delay to 100. Bounds start at 0..0, so without SetBounds every Modify yields zero.
        /// </summary>
        public void Modify(int v)
        {
            _val += v;
            if (_val < _min) _val = _min;
            else if (_val > _max) _val = _max;
            if (v < 0)
                _delay = _min;
            else
                _delay = _val;

        }

        public void SetBounds(int min, int max)
        {
            _min = min;
            _max = max;
        }

        public int Get()
        {
            return _delay;
        }
    } //Delay

    /// <summary>
    /// Essential structure for email notification data
    /// </summary>
    class EmailNotif
    {
        public string From { get; set; }
        public string MailTo { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string AttachmentFile { get; set; }
        public string GroupNumber { get; set; }

        /// <summary>
        /// The file is attached only when its path is set and it exists on disk; otherwise the mail
        /// goes out without an attachment.
        /// </summary>
        public void SendMail(IMailSenderService mailSenderService)
        {
            var attachments = new List<Attachment>();

            if (!string.IsNullOrEmpty(AttachmentFile) && File.Exists(AttachmentFile))
                attachments.Add(new Attachment(AttachmentFile));

            // The body is marked as HTML only when it contains the exact lowercase text "<html>".
            mailSenderService.SendMail(new SollavexMessage
            {
                Body = Message,
                Subject = Subject,
                IsBodyHtml = Message.Contains("<html>"),
                Recipient = MailTo,
                Attachments = attachments.ToArray(),
                DisplayName = From,
                GroupNumber = GroupNumber
            });
        }
    } //EmailNotif

    /// <summary>
    /// Detailed info about voicemail box owner
    /// </summary>
    class ExtInfo
    {
        /// <summary>
        /// Recipient and naming data are filled according to the kind of DN. For any other kind,
        /// only Number and MailTemplate are set and MailTo stays null.
        /// </summary>
        public ExtInfo(DN dn)
        {
            Number = dn.Number;
            if (dn is Extension ext)
            {
                MailTo = ext.EmailAddress;
                FirstName = ext.FirstName;
                LastName = ext.LastName;
                Options = ext.VMEmailOptions;
                Language = ext.GetPropertyValue("LANGUAGE_OVERRIDE");

                // Without a primary group, TimeZone and GroupNumber stay null, and
                // ReplaceParamPlaceholders then uses the message time as given.
                var grp = ext.GetPrimaryGroup();
                TimeZone = grp != null ? grp.GetTimeZoneInfo() : null;
                GroupNumber = grp != null ? grp.Number : null;
            }
            else if (dn is RingGroup rg)
            {
                FirstName = rg.Name;
                LastName = "";
                // Ring group notifications always use the attachment option.
                Options = VMEmailOptionsType.Attachment;
                // Gathers the addresses of extension members, skipping other member types and
                // blank addresses, and drops repeats while ignoring case. The result is
                // comma-separated, or empty when no member has an address.
                var emails = new HashSet<string>(rg.Members.Select(x => (x as Extension)?.EmailAddress).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                MailTo = string.Join(",", emails);
                Language = rg.GetPropertyValue("LANGUAGE_OVERRIDE");
                var grp = rg.GetPrimaryGroup();
                if (grp != null)
                {
                    TimeZone = grp.GetTimeZoneInfo();
                }

                GroupNumber = grp != null ? grp.Number : null;
            }
            else if (dn is Queue q)
            {
                FirstName = q.Name;
                LastName = "";
                Options = VMEmailOptionsType.Attachment;
                var MailToSet = new HashSet<string>(q.QueueAgentsSet.Select(x => (x.DN as Extension)?.EmailAddress).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                // Agent addresses are deduplicated while ignoring case. Union then appends the
                // manager addresses and drops exact repeats.
                var allMails = MailToSet.Union(q.QueueManagers.Select(x => (x.DN as Extension)?.EmailAddress).Where(x => !string.IsNullOrWhiteSpace(x)));
                MailTo = string.Join(",", allMails);
                Language = q.GetPropertyValue("LANGUAGE_OVERRIDE");
                var grp = q.GetPrimaryGroup();
                if (grp != null)
                {
                    TimeZone = grp.GetTimeZoneInfo();
                }

                GroupNumber = grp != null ? grp.Number : null;
            }

            // The template is looked up for every kind of DN, including kinds not handled above.
            MailTemplate = MailTemplateFuncs.GetMailTemplate(dn, "VMAIL");
        }

        public string MailTo { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string Number { get; private set; }
        public VMEmailOptionsType Options { get; private set; }
        public string MailTemplate { get; private set; }
        public string Language { get; private set; }
        public TimeZoneInfo TimeZone { get; private set; }
        public string GroupNumber { get; private set; }
    } //ExtInfo

    /// <summary>
    /// Template for notification letter
    /// </summary>
    class NotificationTemplate
    {
        /// <summary>
        /// Each pattern holds %%NAME%% placeholders that are filled per message; the defaults below
        /// apply unless the template XML replaces them.
        /// </summary>
        string fromDisplayNamePattern;
        string subjectPattern;
        string bodyPattern;
        private readonly string _prm;

        public NotificationTemplate()
        {
            fromDisplayNamePattern = "%%CALLER%%";
            subjectPattern = "New Voicemail from %%CALLER%% - %%CALLERNAME%%";
            bodyPattern = "You have received a new voicemail from %%CALLER%% - %%CALLERNAME%%\n\nFrom Caller ID %%CALLER%%\nTo Voicemail box %%EXTNUMBER%% - %%EXTFIRSTNAME%% %%EXTLASTNAME%%\nReceived %%DATETIME%%\nDuration %%DURATION%%\nFile     %%FILENAME%%\n";
        }

        /// <summary>
        /// An empty parameter keeps the defaults. If parsing fails, the error is logged and the
        /// defaults stay in place.
        /// </summary>
        public NotificationTemplate(string prm) : this()
        {
            try
            {
                if (string.IsNullOrEmpty(prm))
                {
                    return;
                }
                _prm = prm;
                var doc = SafeXDocument.Parse(prm);

                LoadFromXml(doc);
            }
            catch (Exception ex)
            {
                LoggerNet.Log.Exception(ex);
            }
        }

        /// <summary>
        /// The from_display_name, subject and body elements under the root each replace their
        /// default only when present. The first two are trimmed, and the body keeps its whitespace.
        /// </summary>
        private void LoadFromXml(XDocument doc)
        {
            XElement root = doc.Root?.Element("from_display_name");
            if (root != null)
            {
                fromDisplayNamePattern = root.Value;
                fromDisplayNamePattern = fromDisplayNamePattern?.Trim();
            }
            root = doc.Root?.Element("subject");
            if (root != null)
            {
                subjectPattern = root.Value;
                subjectPattern = subjectPattern?.Trim();
            }

            root = doc.Root?.Element("body");
            if (root != null)
                bodyPattern = root.Value;
        }

        /// <summary>
        /// Splits the pattern on "%%" and replaces every piece that equals a known name. For
        /// example, "Call from %%CALLER%%!" gives the pieces "Call from ", "CALLER" and "!", and
        /// the caller number replaces the middle piece. Unknown pieces are copied without their
        /// percent signs, and a null or empty pattern yields an empty string.
        /// </summary>
        private static string ReplaceParamPlaceholders(string pattern, ExtInfo omext, Statistics stat, DateTime dt)
        {
            if (pattern == null || pattern == "")
                return "";
            DateTime convDt = dt;
            // When a time zone is known, the time is converted through UTC into that zone for the
            // DATE, TIME and DATETIME placeholders.
            if (omext.TimeZone != null)
                convDt = TimeZoneInfo.ConvertTime(dt.ToUniversalTime(), TimeZoneInfo.Utc, omext.TimeZone);

            StringBuilder sb = new StringBuilder();
            string[] parts = pattern.Split("%%", StringSplitOptions.None);
            for (int i = 0; i < parts.Length; ++i)
            {
                switch (parts[i])
                {
                    // The section markers produce no output. When transcription is allowed, the
                    // section's content stays and only the markers disappear.
                    case "START_IF_TRANSCRIBE_ENABLED": //Must contextually exclude this sequence as it is not to be replaced
                        break;
                    case "END_IF_TRANSCRIBE_ENABLED": //Must contextually exclude this sequence as it is not to be replaced
                        break;
                    case "CALLER":
                        sb.Append(stat["caller"]);
                        break;
                    case "CALLERNAME":
                        sb.Append(stat["caller_name"]);
                        break;
                    // A bare "DATETIME:" with nothing after the colon uses the same full date and
                    // time format as DATETIME.
                    case "DATETIME:":
                    case "DATETIME":
                        sb.Append(convDt.ToString("F", MailTemplateFuncs.GetMyCulture(omext.Language)));
                        break;
                    case "DATE":
                        sb.Append(convDt.ToString("D", MailTemplateFuncs.GetMyCulture(omext.Language)));
                        break;
                    case "TIME":
                        sb.Append(convDt.ToString("T", MailTemplateFuncs.GetMyCulture(omext.Language)));
                        break;
                    case "DURATION":
                        // The duration is read as milliseconds, and a non-numeric value makes
                        // uint.Parse throw out of this method.
                        sb.Append(FormatDuration(uint.Parse(stat["duration"])));
                        break;
                    case "EXTFIRSTNAME":
                        sb.Append(omext.FirstName);
                        break;
                    case "EXTLASTNAME":
                        sb.Append(omext.LastName);
                        break;
                    case "EXTNUMBER":
                        sb.Append(omext.Number);
                        break;
                    case "FILENAME":
                        sb.Append(stat["wav_file"]);
                        break;
                    case "TRANSCRIPTION":
                        sb.Append(stat["transcription"]);
                        break;
                    default:
                        //Datetime placeholder may be given arbitrary format - we must check for this
                        if (parts[i].StartsWith("DATETIME:", StringComparison.Ordinal))
                        {
                            try
                            {
                                // The text after the nine characters of "DATETIME:" becomes a
                                // composite format string. For example, "%%DATETIME:yyyy-MM-dd%%"
                                // turns into "{0:yyyy-MM-dd}", which is applied to convDt.
                                sb.Append(string.Format(MailTemplateFuncs.GetMyCulture(omext.Language), string.Concat("{0:", parts[i].AsSpan(9), "}"), convDt)); //All after "DATETIME:" is handed to standard formatting
                            }
                            catch (Exception)
                            {
                                // An invalid format is logged, and the time is written in its
                                // default string form instead.
                                LoggerNet.Log.Error("Invalid formatting string for 'DATETIME' placeholder specified");
                                sb.Append(dt.ToString());
                            }
                        }
                        else //Just copy unsupported placeholders (ie. of non MailNotification context) to output as they are, since this is how older versions handled them
                        {
                            sb.Append(parts[i]);
                        }

                        break;
                }
            }
            return sb.ToString();
        }

        public string GetFromDisplayName(ExtInfo omext, Statistics stat, DateTime dt)
        {
            return ReplaceParamPlaceholders(fromDisplayNamePattern.Trim(), omext, stat, dt);
        }

        public string GetSubject(ExtInfo omext, Statistics stat, DateTime dt)
        {
            return ReplaceParamPlaceholders(subjectPattern.Trim(), omext, stat, dt);
        }

        /// <summary>
        /// When transcription is not allowed, the text from the first START marker through the next
        /// END marker is cut out, markers included. Only that first pair is removed, and an
        /// unmatched START marker is left for ReplaceParamPlaceholders to drop.
        /// </summary>
        public string GetBody(ExtInfo omext, Statistics stat, DateTime dt, bool transcribeAllowed)
        {
            string toReplace = bodyPattern;

            //This is a generic means for including or leaving out sections in placeholder text
            if (transcribeAllowed == false)
            {
                int pos1 = bodyPattern.IndexOf("%%START_IF_TRANSCRIBE_ENABLED%%", StringComparison.Ordinal);
                if (pos1 != -1)
                {
                    int pos2 = bodyPattern.IndexOf("%%END_IF_TRANSCRIBE_ENABLED%%", pos1, StringComparison.Ordinal);
                    if (pos2 != -1)
                        toReplace = string.Concat(bodyPattern.AsSpan(0, pos1), bodyPattern.AsSpan(pos2 + ("%%END_IF_TRANSCRIBE_ENABLED%%").Length));
                }
            }
            return ReplaceParamPlaceholders(toReplace, omext, stat, dt);
        }

        /// <summary>
        /// Splits milliseconds into hours, minutes and seconds and truncates the leftover
        /// milliseconds. For example, 3,725,400 ms gives 3725 s, which becomes 62 min and 5 s, then
        /// 1 h and 2 min, printed as "01:02:05". Hours above 99 print with more digits.
        /// </summary>
        private static string FormatDuration(uint msec)
        {
            long sec1 = msec / 1000; //total sec
            long min1 = sec1 / 60; //total min
            sec1 -= min1 * 60; //sec
            long hr1 = min1 / 60; //total hours
            min1 -= hr1 * 60; //min
            return (hr1).ToString("00") + ":" + (min1).ToString("00") + ":" + (sec1).ToString("00");
        }
    } //NotificationTemplate

    /// <summary>
    /// Watcher for all changes in vb folder  
    /// </summary>
    /// <remarks>
    /// Watcher for all changes in vb folder   
    /// </remarks>
    class VMBoxWatcher : IDisposable
    {
        /// <summary>
        /// Only *.xml files are watched, in the given folder and in all its subfolders.
        /// </summary>
        readonly System.IO.FileSystemWatcher watcher;
        /// <summary>
        /// Holds the names of top-level folders changed since the last GetUpdatedDirs. Watcher
        /// threads and the caller share it, so it is only touched under its own lock.
        /// </summary>
        readonly HashSet<string> updatedDirs = new HashSet<string>();
        readonly char[] separator = { System.IO.Path.DirectorySeparatorChar };
        /// <summary>
        /// The event starts signalled, so the first wait returns at once, before any change has
        /// been seen.
        /// </summary>
        readonly ManualResetEvent _evnt = new ManualResetEvent(true);

        public VMBoxWatcher(string path)
        {
            watcher = new System.IO.FileSystemWatcher(path, "*.xml");
            watcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName | System.IO.NotifyFilters.LastWrite;
            watcher.IncludeSubdirectories = true;
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.EnableRaisingEvents = true; //Unlike in java API it is better to keep it always true to be able to detect orphan  'Changed' events
        }

        /// <summary>
        /// Gives updated subdirectories and clear updated lsit
        /// </summary>
        /// <param name="newSet">image of updated list. This is added to newSet</param>
        public void GetUpdatedDirs(HashSet<string> newSet)
        {
            try
            {
                // Copying, clearing and resetting happen under the same lock that the handlers use
                // to add and Set. A change arriving after this point therefore signals the event
                // again and is not lost.
                lock (updatedDirs)
                {
                    newSet.UnionWith(updatedDirs);
                    updatedDirs.Clear();
                    _evnt.Reset();
                }
            }
            catch (Exception exc)
            {
                LoggerNet.Log.Error("Cannot get updated directories");
                LoggerNet.Log.Exception(exc);
            }
        }

        public ManualResetEvent GetWaitingEvent()
        {
            return _evnt;
        }

        /// <summary>
        /// Event raising is switched off before the handlers are detached and the watcher is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            watcher.EnableRaisingEvents = false;
            watcher.Changed -= OnChanged;
            watcher.Created -= OnChanged;
            watcher.Deleted -= OnChanged;
            watcher.Renamed -= OnRenamed;
            watcher.Dispose();
        }

        // Define the event handlers.

        private void OnChanged(object source, System.IO.FileSystemEventArgs e)
        {
            // e.Name is relative to the watched folder, so its first segment is the box folder.
            // For a file directly in the watched folder, that segment is the file name itself.
            string[] pathParts = e.Name.Split(separator);
            if (pathParts.Length > 0)
            {
                lock (updatedDirs)
                {
                    // Add returns false for a folder that is already pending, so the log line and
                    // Set happen once per folder between drains.
                    if (updatedDirs.Add(pathParts[0]))
                    {
                        LoggerNet.Log.Info(pathParts[0] + " updated(changed)");
                        _evnt.Set();
                    }
                }
            }
        }

        private void OnRenamed(object source, System.IO.RenamedEventArgs e)
        {
            // A rename is recorded under the folder of the old path.
            string[] pathParts = e.OldName.Split(separator);
            if (pathParts.Length > 0)
            {
                lock (updatedDirs)
                {
                    if (updatedDirs.Add(pathParts[0]))
                    {
                        LoggerNet.Log.Info(pathParts[0] + " updated(renamed)");
                        _evnt.Set();
                    }
                }
            }
        }

    }//VMBoxWatcher
}
