/*
 * Keeps a per-instance table of report field values keyed by a fixed list of names, each new
 * instance starting with every name mapped to an empty string.
 */
using System.Collections.Generic;

namespace CallHistoryReceiver
{
    internal class CDR_fields
    {
        private static readonly string[] _all_fld_names;
        private static readonly Dictionary<string, string> _init_fields;

        /// <summary>
        /// Runs once before first use; a repeated name would make Add throw and the type unusable.
        /// </summary>
        static CDR_fields() {
            _all_fld_names = new string[] {
                "historyid", "callid", "duration",
                "time-start", "time-answered", "time-end", "reason-terminated",
                "from-no", "to-no", "from-dn", "to-dn", "dial-no", "reason-changed",
				"final-number", "final-dn", "bill-rate", "bill-cost", "bill-name", "chain",
                "from-type", "to-type", "final-type", "from-dispname", "to-dispname", "final-dispname",
                "bill-code", "missed-queue-calls"
			};

            _init_fields = new Dictionary<string, string>();
            foreach (var fld in _all_fld_names)
                _init_fields.Add(fld, "");
        }
        

        internal CDR_fields() {
            _fields = new Dictionary<string, string>(_init_fields);
        }

        internal string this[string key] {
            // An unknown key returns the key itself, e.g. this["foo"] gives "foo", while
            // this["callid"] gives "" until set; the setter adds or overwrites any key.
            get => _fields.TryGetValue(key, out var val) ? val : key;

            set => _fields[key] = value;
        }

        private readonly Dictionary<string, string> _fields;
    }
}
