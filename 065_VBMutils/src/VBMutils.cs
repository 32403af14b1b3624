/*
 * Keeps an in-memory cache of voicemail messages, one dictionary per mailbox subfolder, and
 * refreshes it from per-message XML description files that sit beside WAV recordings.
 * VoiceMailsMgr.Scan first makes the folder map match the subdirectories on disk. It then has each
 * VoiceMailInfo reload its XML only when the file's write time changed or a reload was forced.
 * Per-folder new and total counts are recomputed only when every file loaded. Deleting a message's
 * files raises VMDeleted, which the manager handles by dropping that entry from its folder
 * dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using LoggerNet;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Text;
using SOLLAVEX.Configuration;

namespace VBMutils
{
    /// <summary>
    /// One link in a forwarding chain parsed from nested FORWARDED elements; olderFwd points to the
    /// element nested inside this one, or is null at the innermost.
    /// </summary>
    public class ForwardInfo
    {
        public string fwdTo;
        public string fwdBy;
        public DateTime fwdDate;
        public ForwardInfo olderFwd;
    }

    /// <summary>
    /// Cached state of one message, identified by mailbox folder and file name without extension;
    /// mutators only mark it dirty and never write the XML back.
    /// </summary>
    public class VoiceMailInfo
    {
        #region WebClient properties
        /// <summary>
        /// Raised only after Removed(true) deletes the files; the constructor subscribes the owning
        /// manager's NotifyDeleted here.
        /// </summary>
        public event EventHandler VMDeleted;

        #endregion

        #region private fields

        bool mValid;
        bool mChanged = false;
        /// <summary>
        /// Last write time of the XML seen by LoadInfo; starts at DateTime.MinValue, so the first
        /// load always counts as a change.
        /// </summary>
        DateTime mDateUpdated;
        /// <summary>
        /// True when the most recent LoadInfo call actually parsed the XML, which Scan uses to
        /// decide whether to report the message.
        /// </summary>
        bool mUpdated;
        bool mWavExists;
        /// <summary>
        /// Forces the next LoadInfo to parse even if the write time is unchanged; it starts true
        /// and is set again after any load error.
        /// </summary>
        bool mRescan = true;
        string mBasePath;
        string mExtension;
        string mFileName;
        uint mDuration;
        string mCallerId;
        string mCallerName;
        ForwardInfo mForwarded;

        bool mHeard;
        bool mNotificationSent;
        bool mRemoved;
        bool mNotifyFailed;
        /// <summary>
        /// Set by NotificationFailed and only shown in ToString.
        /// </summary>
        bool mNotifyFailedUpdated;
        DateTime mCreatedDate;
        DateTime mHeardDate;
        DateTime mRemovedDate;
        DateTime mNotifiedDate;
        ushort mNotifyAttemptsCount;
        DateTime mLastNotifyAttemptDate;
        string mLastNotifyAttemptError;
        #endregion

        /// <summary>
        /// Timestamps are fourteen digits for date and time followed by a two- or three-digit
        /// fraction of a second.
        /// </summary>
        static string[] DateTimeFormats = new string[] {"yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff"};

        /// <summary>
        /// The XML is loaded before the manager subscribes to VMDeleted, so a failed load still
        /// leaves the entry hooked to the manager.
        /// </summary>
        public VoiceMailInfo(VoiceMailsMgr mgr, string ext, string filename)
        {
            mExtension = ext;
            mBasePath = Path.GetFullPath(Path.Combine(mgr.GetVoicemailsPath(), mExtension));
            mFileName = filename;
            LoadInfo();
            VMDeleted += mgr.NotifyDeleted;
        }

        /// <summary>
        /// Runs the file-based constructor first, then overwrites whatever it loaded with the given
        /// values and marks the entry valid and dirty.
        /// </summary>
        public VoiceMailInfo(VoiceMailsMgr mgr, string ext, string filename, string cid, uint dur, bool heard)
            : this(mgr, ext, filename)
        {
            mCallerId = cid;
            mCallerName = "test";
            mDuration = dur;
            mHeard = heard;
            mChanged = true;
            mValid = true;
            mWavExists = true;
            mRemoved = false;
            mNotificationSent = false;
            mNotifyFailed = false;
            mCreatedDate = DateTime.UtcNow;
            if (heard) mHeardDate = DateTime.UtcNow;
        }

        protected string _transcription = "";
        /// <summary>
        /// The setter marks the entry dirty only when the text really differs.
        /// </summary>
        public string Transcription
        {
            get => _transcription;
            set
            {
                if (_transcription != value)
                {
                    _transcription = value;
                    SetChanged();
                }
            }
        }
        Task _monitorTask;

        /// <summary>
        /// Starts at most one background transcription at a time; LoadInfo clears a completed task,
        /// which allows a later call to start another. The result replaces Transcription (null
        /// becomes empty) and evt is set afterwards so a waiter can read it.
        /// </summary>
        public void MonitorTranscription(Func<Task<string>> transTask, ManualResetEvent evt)
        {
            if (_monitorTask == null)
            {
                _monitorTask = Task.Run(async () =>
                {
                    try
                    {
                        var transcript = await transTask();
                        Transcription = transcript ?? "";
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                    finally
                    {
                        evt.Set();
                    }
                });
            }
        }

        /// <summary>
        /// Reloads the entry from its XML file; on an unchanged write time without a forced rescan
        /// it returns early, keeping the previous validity. A missing XML makes the entry invalid
        /// without requesting a rescan. Any parse or IO failure makes it invalid and forces the
        /// next call to reparse.
        /// </summary>
        public void LoadInfo()
        {
            string path = Path.Combine(mBasePath, mFileName + ".xml");
            string wavPath = Path.Combine(mBasePath, mFileName + ".wav");
            try
            {
                FileInfo fInfo = new FileInfo(wavPath);
                // The WAV presence is refreshed on every call, even when the XML is not reparsed.
                mWavExists = fInfo.Exists;

                fInfo = new FileInfo(path);
                if (!fInfo.Exists)
                {
                    Log.Info("VMMonitor: {0} does not exist", path);
                    mValid = false;
                    return;
                }
                DateTime newDate = fInfo.LastWriteTimeUtc;
                if (mDateUpdated != newDate)
                {
                    Log.Trace("VMMonitor: Voice mail information changed '{0}'", path);
                    mDateUpdated = newDate;
                    mUpdated = true;
                }
                else if (mRescan)
                {
                    Log.Trace("VMMonitor: Forced load '{0}'", path);
                    mUpdated = true;
                }
                else
                {
                    Log.Trace("VMMonitor: info file hasn't been changed, return last validity status");
                    mUpdated = false;
                    return;
                }
                XDocument doc;
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    doc = XDocument.Load(f);
                }
                XElement root = doc.Root;
                XElement element = root.Element("FILE");
                if (element == null)
                {
                    Log.Error("VMMonitor: Bad format of voicemal info file '" + path + "': <FILE>");
                    mValid = false;
                    return;
                }
                // A successful reparse means the cache matches the file again, so the dirty flag
                // is cleared before the fields are refilled.
                mChanged = false;

                mCallerId = GetAttr(element, "CALLER", "unknown");
                mCallerName = GetAttr(element, "CALLER_NAME", "");
                // uint.Parse throws on non-numeric or negative text, which the general catch below
                // turns into an invalid entry.
                mDuration = uint.Parse(GetAttr(element, "DURATION", "0"));

                element = root.Element("FLAGS");
                if (element != null)
                {
                    // FLAGS is a bit mask: 1 heard, 2 notification sent, 4 removed, 8 notification
                    // failed; for example "5" means heard and removed.
                    int flags = int.Parse(element.Value);
                    mHeard = (flags & 1) != 0;
                    mNotificationSent = (flags & 2) != 0;
                    mRemoved = (flags & 4) != 0;
                    mNotifyFailed = (flags & 8) != 0;
                }
                else
                {
                    mHeard = false;
                    mNotificationSent = false;
                    mRemoved = false;
                    mNotifyFailed = false;
                }

                element = root.Element("CREATED");
                if (element != null)
                    mCreatedDate = GetDate(element.Value);
                element = root.Element("HEARD");
                if (element != null)
                    mHeardDate = GetDate(element.Value);
                element = root.Element("REMOVED");
                if (element != null)
                    mRemovedDate = GetDate(element.Value);
                element = root.Element("NOTIFIED");
                if (element != null)
                    mNotifiedDate = GetDate(element.Value);

                var nfe = root.Element("NOTIFICATION");
                if (nfe != null)
                {
                    mNotifyAttemptsCount = ushort.Parse(GetAttr(nfe, "ATTEMPTS", "0"));
                    element = nfe.Element("LASTATTEMPT");
                    if (element != null)
                        mLastNotifyAttemptDate = GetDate(element.Value);
                    element = nfe.Element("ERROR");
                    if (element != null)
                        mLastNotifyAttemptError = element.Value;
                }
                else
                {
                    mNotifyAttemptsCount = 0;
                    mLastNotifyAttemptError = "";
                }

                ForwardInfo ptrFwd = null;
                mForwarded = null;
                element = root.Element("FORWARDED");
                // Walks nested FORWARDED elements: the outermost becomes mForwarded and each inner
                // one is attached as olderFwd of the previous, so the head is the element directly
                // under the root.
                while (element != null)
                {
                    ForwardInfo fInf = new ForwardInfo();
                    fInf.fwdBy = GetAttr(element, "BY", "");
                    fInf.fwdTo = GetAttr(element, "TO", "");
                    fInf.fwdDate = GetDate(GetAttr(element, "AT", ""));
                    if (ptrFwd == null)
                        mForwarded = fInf;
                    else
                        ptrFwd.olderFwd = fInf;
                    element = element.Element("FORWARDED");
                    ptrFwd = fInf;
                }
                // A transcription still running in the background is not overwritten by the file's
                // contents.
                if (_monitorTask == null || _monitorTask.IsCompleted)
                {
                    _monitorTask = null;
                    _transcription = root.Element("TRANSCRIPTION")?.Value ?? "";
                }
                // Clearing the rescan flag only here means any early return or exception above
                // leaves a forced reload pending.
                mRescan = false;
                mValid = true;
                Log.Trace("VMMonitor: VoiceMailInfo is loaded: {0}", ToString());
            }
            catch (IOException iox)
            {
                Log.Warn("VMMonitor: Can not open voicemail file '" + path + "'");
                Log.Exception(iox);
                mRescan = true;
                mValid = false;
            }
            catch (XmlException xex)
            {
                Log.Error("VMMonitor: Error parsing voicemail info file '" + path + "'");
                Log.Exception(xex);
                mRescan = true;
                mValid = false;
            }
            catch (Exception ex)
            {
                Log.Error("VMMonitor: Can not load voicemail info from file '" + path + "'");
                Log.Exception(ex);
                mRescan = true;
                mValid = false;
            }
        }

        /// <summary>
        /// A successful delivery clears the failure state and resets the attempt counter to zero.
        /// </summary>
        public void NotificationDelivered()
        {
            SetChanged();
            mNotifyFailed = false;
            mNotificationSent = true;
            mNotifiedDate = DateTime.UtcNow;
            mNotifyAttemptsCount = 0;
            mLastNotifyAttemptError = "";
        }

        /// <summary>
        /// Each failure increments the attempt counter and records the error and time;
        /// notificationFailed decides whether the message is flagged as failed.
        /// </summary>
        public void NotificationFailed(string error, bool notificationFailed)
        {
            SetChanged();
            mNotifyFailedUpdated = true;
            mNotifyFailed = notificationFailed;
            mNotificationSent = false;
            mNotifyAttemptsCount++;
            mLastNotifyAttemptError = error;
            mLastNotifyAttemptDate = DateTime.UtcNow;
        }

        /// <summary>
        /// With killFiles the statistics record (if it has an ID), the WAV and the XML are deleted
        /// and true is returned. Otherwise, or if anything throws, the entry is only marked removed
        /// and dirty and false is returned.
        /// </summary>
        public bool Removed(bool killFiles)
        {
            try
            {
                if (killFiles)
                {
                    using (var s = PhoneSystem.Root.CreateStatistics("S_VOICEMAIL", Extension + "/" + Filename))
                    {
                        if (s.ID != 0)
                        {
                            s.Delete();
                        }
                        string wavPath = Path.Combine(mBasePath, mFileName + ".wav");
                        File.Delete(wavPath);
                        File.Delete(Path.ChangeExtension(wavPath, ".xml"));
                        // Raising this lets the manager drop the entry from its folder dictionary,
                        // so it is not counted again.
                        VMDeleted?.Invoke(this, null);
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("VMMonitor: Can not remove voicemail files");
                Log.Exception(ex);
            }
            SetChanged();
            mRemoved = true;
            mRemovedDate = DateTime.UtcNow;
            return false;
        }

        /// <summary>
        /// Follows olderFwd idx times from the head; idx 0 returns mForwarded itself, and idx 2
        /// returns the element nested two levels deep.
        /// </summary>
        public ForwardInfo GetForwardedInfo(int idx)
        {
            ForwardInfo fVMInf = mForwarded;
            for (int i = 0; i < idx; i++)
                fVMInf = fVMInf.olderFwd;
            return fVMInf;
        }

        public string GetPath()
        {
            return mBasePath;
        }

        public bool IsValid => mValid;
        public bool NeedRescan => mRescan;
        public bool IsUpdated => mUpdated;
        public bool IsDirty => mChanged;

        public string Extension => mExtension;

        public string Filename
        {
            get { return mFileName; }
            set { mFileName = value; SetChanged(); }
        }

        /// <summary>
        /// Same folder/file form used as the statistics key in Removed.
        /// </summary>
        public string UniqueName => Extension + "/" + Filename;

        /// <summary>
        /// Relative to the voicemail root, unlike GetPath, which returns the absolute folder.
        /// </summary>
        public string SoundFilename => Path.Combine(mExtension, mFileName + ".wav");
        public uint Duration => mDuration;
        public string CallerId => mCallerId;
        public string CallerName => mCallerName;
        public bool IsWavPresent => mWavExists;

        public bool IsHeard => mHeard;
        /// <summary>
        /// The date is stamped on every call, including when marking a message as not heard.
        /// </summary>
        public void Heard(bool heard)
        {
            mHeard = heard;
            mHeardDate = DateTime.UtcNow;
            SetChanged();
        }
        public bool IsNotificationSent => mNotificationSent;
        public bool IsRemoved => mRemoved;
        public bool IsNotifyFailed => mNotifyFailed;
        public ushort NotificationAttemptsCount => mNotifyAttemptsCount;
        public string LastFailedNotificationError => mLastNotifyAttemptError;

        public DateTime DateCreated => mCreatedDate;
        public DateTime DateHeard => mHeardDate;
        public DateTime DateRemoved => mRemovedDate;
        public DateTime DateNotified => mNotifiedDate;
        public DateTime DateLastNotifyAttempt => mLastNotifyAttemptDate;

        protected void SetChanged()
        {
            mChanged = true;
        }

        /// <summary>
        /// Returns the default both when the element is null and when the attribute is absent.
        /// </summary>
        protected string GetAttr(XElement n, string name, string deflt)
        {
            if (n == null) return deflt;
            return n.Attribute(name)?.Value ?? deflt;
        }

        /// <summary>
        /// The text is read as UTC; anything not matching one of the two formats, including empty
        /// text, throws FormatException, which LoadInfo catches.
        /// </summary>
        private DateTime GetDate(string p)
        {
            return DateTime.ParseExact(p, DateTimeFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal).ToUniversalTime();
        }

        /// <summary>
        /// Multi-line dump of internal flags used in LoadInfo's trace log.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("VoiceMailInfo for {0}:", mFileName).AppendLine();
            sb.AppendFormat("  mValid={0}, mChanged={1}, mUpdated={2}, mWavExists={3}, mRescan={4}", mValid, mChanged, mUpdated, mWavExists, mRescan).AppendLine();
            sb.AppendFormat("  mHeard={0}, mNotificationSent={1}, mRemoved={2}, mNotifyFailed={3}, mNotifyFailedUpdated={4}",
                mHeard, mNotificationSent, mRemoved, mNotifyFailed, mNotifyFailedUpdated).AppendLine();
            sb.AppendFormat("  mExtension={0}, mBasePath={1}", mExtension, mBasePath).AppendLine();
            sb.AppendFormat("  mNotifyAttemptsCount={0}, mDateUpdated={1}", mNotifyAttemptsCount, mDateUpdated).AppendLine();
            return sb.ToString();
        }
    }

    public class VoiceMailsMgr
    {
        /// <summary>
        /// Messages of one mailbox folder keyed by file name without extension, plus the counts
        /// last computed by Scan.
        /// </summary>
        public class VoiceMailDir : Dictionary<string, VoiceMailInfo>
        {
            public VoiceMailDir() : base()
            {
            }

            public int IsNew { get; internal set; }
            public int Total { get; internal set; }
            /// <summary>
            /// Starts true and is only ever set to true here; Scan does not reset it.
            /// </summary>
            public bool IsChanged { get; set; } = true;
        }

        /// <summary>
        /// Maps each subfolder name of mPath to its cached messages.
        /// </summary>
        Dictionary<string, VoiceMailDir> mInfos = new Dictionary<string, VoiceMailDir>();
        string mPath;

        public VoiceMailsMgr(string path)
        {
            mPath = Path.GetFullPath(path);
        }

        #region WebClient methods

        /// <summary>
        /// Handler for VoiceMailInfo.VMDeleted; the sender must be the deleted VoiceMailInfo.
        /// </summary>
        public void NotifyDeleted(object sender, EventArgs e)
        {
            VoiceMailInfo vm = (VoiceMailInfo)sender;
            VoiceMailDir dir;
            if (mInfos.TryGetValue(vm.Extension, out dir))
            {
                dir.Remove(vm.Filename);
            }
        }

        /// <summary>
        /// Syncs the folder map with the disk, then scans every known folder when dirlist is null
        /// or empty, or only the listed folders that are known. Folders whose scan reports failure
        /// are added to prolematicDirs. Returns messages that are valid and either reloaded or,
        /// with getAll, all valid ones; an exception still returns what was collected.
        /// </summary>
        public List<VoiceMailInfo> Scan(bool getAll, IEnumerable<string> dirlist, HashSet<string> prolematicDirs)
        {
            List<VoiceMailInfo> list = new List<VoiceMailInfo>();
            try
            {
                UpdateDirectoryMap();

                if (dirlist == null || !dirlist.Any())
                {
                    foreach (var dkey in mInfos)
                    {
                        if (!Scan(dkey.Key, list, getAll)) prolematicDirs.Add(dkey.Key);
                    }
                }
                else
                {
                    foreach (string ext in dirlist)
                    {
                        if (mInfos.ContainsKey(ext))
                        {
                            if (!Scan(ext, list, getAll)) prolematicDirs.Add(ext);
                        }
                        else
                        {
                            Log.Trace($"VMMonitor: skip scanning {ext}");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("VMMonitor: Can not retrieve voicemail boxes");
                Log.Exception(ex);
            }
            Log.Trace("Number of VoiceMails directories:" + mInfos.Count.ToString());
            foreach (var type in mInfos)
            {
                Log.Trace("{0}:{1} voicemails", type.Key, type.Value.Count);
            }
            return list;
        }
        /// <summary>
        /// Names are gathered first and removed afterwards because a Dictionary cannot be changed
        /// while it is enumerated. For example, cached A and B with disk folders B and C removes A,
        /// keeps B with its cache and adds an empty C.
        /// </summary>
        private void UpdateDirectoryMap()
        {
            DirectoryInfo directory = new DirectoryInfo(mPath);
            HashSet<string> dirs = new HashSet<string>(directory.GetDirectories().Select(x=>x.Name));

            List<string> removeDirs = new List<string>();
            foreach (var box in mInfos)
            {
                if (!dirs.Contains(box.Key))
                {
                    removeDirs.Add(box.Key);
                }
                else
                {
                    dirs.Remove(box.Key);
                }
            }

            foreach (string name in removeDirs)
            {
                Log.Trace("VMScanner: Directory " + name + " not found.");
                mInfos.Remove(name);
            }

            foreach (string newdir in dirs)
            {
                Log.Trace("VMScanner: New directory found " + newdir);
                mInfos.Add(newdir, new VoiceMailDir());
            }
        }

        /// <summary>
        /// Reconciles one folder's cache with its XML files: vanished names are dropped, known ones
        /// reloaded and new ones created. Counts are recomputed while doing so. Returns false when
        /// a file failed in a way that needs a rescan, or on an exception.
        /// </summary>
        public bool Scan(string ext, List<VoiceMailInfo> list, bool getAll)
        {
            try
            {
                Log.Trace("VMMonitor: Scan VMBox:'" + ext + "'");
                DirectoryInfo di = new DirectoryInfo(Path.Combine(mPath, ext));
                if (!di.Exists)
                {
                    Log.Error("VMMonitor: directory not exists: {0}", di.FullName);
                    return false;
                }

                var options = new EnumerationOptions()
                {
                    IgnoreInaccessible = true,
                    RecurseSubdirectories = false
                };
                // Matches XML files directly in the folder only, and entries are keyed by bare file
                // name.
                var entries = di.EnumerateFiles("*.xml", options);
                var map = entries.Select(x=>Path.GetFileNameWithoutExtension(x.Name)).ToHashSet();

                List<string> removeFiles = new List<string>();
                VoiceMailDir existsVoiceMails;
                if (!mInfos.TryGetValue(ext, out existsVoiceMails))
                {
                    existsVoiceMails = new VoiceMailDir();
                }

                int all = 0;
                int not_heard = 0;
                bool all_files_are_valid = true;
                foreach (var cache in existsVoiceMails)
                {
                    if (!map.Contains(cache.Key))
                    {
                        removeFiles.Add(cache.Key);
                    }
                    else
                    {
                        map.Remove(cache.Key);
                        VoiceMailInfo vMInfo = cache.Value;
                        vMInfo.LoadInfo();
                        // The non-short-circuit | does the same here as ||; with getAll a valid
                        // entry is returned even when its file did not change.
                        if (vMInfo.IsValid && (vMInfo.IsUpdated | getAll)) list.Add(vMInfo);
                        // Only valid messages not marked removed are counted; for example, unheard
                        // A, heard B and removed C give Total 2 and IsNew 1.
                        if (vMInfo.IsValid && !vMInfo.IsRemoved)
                        {
                            all++;
                            if (!vMInfo.IsHeard) not_heard++;
                        }
                        // An entry whose XML is missing is invalid without needing a rescan, so it
                        // does not block the count update.
                        if (!vMInfo.IsValid && vMInfo.NeedRescan) all_files_are_valid = false;
                    }
                }

                foreach (string name in removeFiles)
                {
                    Log.Trace("VMMonitor: File " + name + " was removed");
                    existsVoiceMails.Remove(name);
                }

                foreach (string name in map)
                {
                    Log.Trace("VMMonitor: File " + name + " added");
                    var vMInfo = new VoiceMailInfo(this, ext, name);
                    existsVoiceMails.Add(vMInfo.Filename, vMInfo);
                    if (vMInfo.IsValid && !vMInfo.IsRemoved)
                    {
                        all++;
                        if (!vMInfo.IsHeard) not_heard++;
                    }
                    if (vMInfo.IsValid && (vMInfo.IsUpdated | getAll))
                    {
                        list.Add(vMInfo);
                    }
                    if (!vMInfo.IsValid && vMInfo.NeedRescan) all_files_are_valid = false;
                }
                // Counts are published only when every file loaded, so a partly readable folder
                // keeps its previous IsNew and Total.
                if (all_files_are_valid)
                {
                    // Any dirty entry also flags the folder as changed, even with identical
                    // counts.
                    if (existsVoiceMails.IsNew != not_heard || existsVoiceMails.Total != all ||
                        (from x in existsVoiceMails.Values where x.IsDirty select x).Any())
                    {
                        existsVoiceMails.IsNew = not_heard;
                        existsVoiceMails.Total = all;
                        existsVoiceMails.IsChanged = true;
                    }
                }

                return all_files_are_valid;
            }
            catch (System.Exception ex)
            {
                Log.Error("VMMonitor: Can not retrieve list of voicemails:");
                Log.Exception(ex);
            }
            return false;
        }

        #endregion //WebClient methods


        /// <summary>
        /// Returns the live map itself, so callers see later scans and any changes they make affect
        /// the manager.
        /// </summary>
        public IDictionary<string, VoiceMailDir> GetAllFolders()
        {
            return mInfos;
        }

        public void SaveAllChanges()
        {
        }

        internal string GetVoicemailsPath() => mPath;

    }

}
