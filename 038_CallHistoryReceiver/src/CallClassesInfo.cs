/*
 * Classifies a number as local, national, mobile or international using rules read from the phone
 * system's reporter configuration. Each rule has a type, a comma-separated prefix list and a
 * comma-separated length list. GetCallClass loads the four rules when needed and returns the class
 * of the first rule that matches. Phone-system notifications only set flags: an update of the
 * reporter configuration forces a reload, and deletion of CFGSERVER also forces reinitialisation,
 * both on the next lookup.
 */
using System;
using System.Linq;

using SOLLAVEX.Configuration;
using LoggerNet;


namespace CallHistoryReceiver;

public class CallClassesInfo : IDisposable
{
    public class CallClassDescription
    {
        private const string CALLCLASS_PREFIX = "prefix";
        private const string CALLCLASS_LENGTH = "length";
        private const string CALLCLASS_TYPE = "rule_type";

        public CallClass Class { get; private set; } = CallClass.Unknown;
        public string[] Prefixes { get; set; } = Array.Empty<string>();
        public int[] Lengthes { get; set; } = [];
        
        /// <summary>
        /// The class comes from the integer in rule_type. On any parse failure the fields already
        /// set are kept and the class is logged; it is still Unknown if rule_type itself failed.
        /// </summary>
        internal CallClassDescription(Statistics statistics)
        {
            try
            {
                Class = (CallClass)int.Parse(statistics[CALLCLASS_TYPE]);

                var prefixes = statistics[CALLCLASS_PREFIX].Trim();
                if (!string.IsNullOrEmpty(prefixes))
                {
                    Prefixes = ParseStringList(prefixes);
                }

                var lengths = statistics[CALLCLASS_LENGTH];
                if(!string.IsNullOrEmpty(lengths))
                {
                    Lengthes = ParseIntList(lengths);
                }
            }
            catch
            {
                Log.Error("Call type is invalid or not specified {0}", Class.ToString());
            }

        }

        private static string[] ParseStringList(string rangesString)
        {
            // Items are trimmed, so "9, 00" gives "9" and "00"; an empty item becomes an empty
            // prefix, which StartsWith matches for every number.
            return rangesString.Split(',').Select(x => x.Trim()).ToArray();
        }

        private static int[] ParseIntList(string rangesString)
        {
            // int.Parse accepts spaces around each item, but a non-numeric item throws, and the
            // constructor catches that.
            return rangesString.Split(',').Select(x => int.Parse(x)).ToArray();
        }

        private bool HasPrefixes => Prefixes.Length != 0;
        private bool HasLengthes => Lengthes.Length != 0;

        /// <summary>
        /// With both lists set a number must pass both: prefix "07" with length 11 accepts
        /// "07123456789" but not "0712345". With neither list set, nothing matches.
        /// </summary>
        public bool IsClass(string dn)
        {
            dn = dn.Trim();

            if (HasPrefixes && HasLengthes)
                return CheckPrefix(dn) && CheckLength(dn);
            else if (HasPrefixes)
                return CheckPrefix(dn);
            else if (HasLengthes)
                return CheckLength(dn);
            
            return false;
        }

        private bool CheckLength(string dn)
        {
            return Lengthes.Contains(dn.Length);
        }

        private bool CheckPrefix(string dn)
        {
            // Ordinal comparison, so prefixes match character by character without culture rules.
            return Prefixes.Any(x => dn.StartsWith(x, StringComparison.Ordinal));
        }
    }

    public enum CallClass : int
    {
        Unknown = -1,
        Local,
        National,
        Mobile,
        International
    }

    private readonly IPhoneSystem _phoneSystem;

    private CallClassDescription[] _callClasses = Array.Empty<CallClassDescription>();
    /// <summary>
    /// Set by notifications and read on lookup; they defer reloading to the next GetCallClass call.
    /// </summary>
    private bool _needReload = true;
    private bool _needInitialize = true;

    private const string S_REPORTERCONFIG = "S_REPORTERCONFIG";

    public CallClassesInfo(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
        _phoneSystem.Updated += _phoneSystem_Updated;
        _phoneSystem.Deleted += _phoneSystem_Deleted;
    }

    private void _phoneSystem_Deleted(object sender, NotificationEventArgs e)
    {
        if (e.EntityName == "CFGSERVER")
        {
            _needReload = true;
            _needInitialize = true;
        }
    }

    private void _phoneSystem_Updated(object sender, NotificationEventArgs e)
    {
        if (e.EntityName == S_REPORTERCONFIG)
        {
            _needReload = true;
        }
    }

    private void Load()
    {
        if (_needReload)
        {
            InitializeStatistic();
            // Rules are stored in the order Local, National, Mobile, International, and lookups
            // take the first match, so a number fitting several rules gets the earliest one.
            _callClasses = new[] { _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "Local"),
                                   _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "National"),
                                   _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "Mobile"),
                                   _phoneSystem.CreateStatistics(S_REPORTERCONFIG, "International")
                                               }
                                .Select(x => new CallClassDescription(x))
                                .ToArray();
        }

        // Cleared even when no reload was needed, so only a new notification triggers the next
        // reload.
        _needReload = false;
    }

    public CallClassDescription[] CallClasses { get { return _callClasses; } }

    public CallClassDescription this[CallClass callClass]
    {
        // First throws when no rule has that class, for example before the first lookup has loaded
        // the rules.
        get { return CallClasses.First(x => x.Class == callClass); }
    }

    private void InitializeStatistic()
    {
        if (_needInitialize)
        {
            // The returned statistics are disposed when this block ends; _needInitialize stops
            // this from running again until CFGSERVER is deleted.
            using var arrayOfStatisticsToDispose = PhoneSystem.Root.InitializeStatistics(S_REPORTERCONFIG).GetDisposer();
        }

        _needInitialize = false;
    }

    public CallClass GetCallClass(string dn)
    {
        Load();

        var callClass = _callClasses.FirstOrDefault(x => x.IsClass(dn));
        return (callClass == null) ? CallClass.Unknown : callClass.Class;
    }

    #region IDisposable members

    public void Dispose()
    {
        // Detaches the handlers so the phone system no longer holds this instance through its
        // events.
        _phoneSystem.Updated -= _phoneSystem_Updated;
        _phoneSystem.Deleted -= _phoneSystem_Deleted;
    }

    #endregion
}
