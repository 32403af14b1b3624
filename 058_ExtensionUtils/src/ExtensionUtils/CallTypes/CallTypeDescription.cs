/*
 * Holds one call type's dialling rule: a prefix list and a length list. Each setter parses its
 * input by commas, expands dash ranges and stores the result joined with ", ". Malformed text
 * throws before assignment, so the previous value stays. Save writes the type and both lists into
 * a Statistics record under fixed field names and then calls update. Load restores Type and passes
 * the stored strings through the same setters.
 */
using SOLLAVEX.Configuration;

namespace ExtensionUtils.CallTypes
{
    public class CallTypeDescription
    {
        public CallType Type { get; private set; }
        private const string CALLTYPE_ID = "rule_id";
        private const string CALLTYPE_NAME = "rule_name";
        private const string CALLTYPE_PREFIX = "prefix";
        private const string CALLTYPE_LENGTH = "length";
        private const string CALLTYPE_TYPE = "rule_type";
        public string Prefixes
        {
            get
            {
                return _prefixes;
            }
            set
            {
                _prefixes = ValidatePrefixes(value);
            }
        }

        public string Lengthes
        {
            get
            {
                return _lengthes;
            }
            set
            {
                _lengthes = ValidateLengthes(value);
            }
        }
        private string _prefixes = "";
        private string _lengthes = "";
        internal CallTypeDescription(CallType type)
        {
            Type = type;
        }


        private string ValidatePrefixes(string prefixes)
        {
            prefixes = string.Join(", ", ParseStringList(prefixes.Trim()));
            return prefixes;
        }

        private string ValidateLengthes(string lenghtes)
        {
            lenghtes = string.Join(", ", ParseIntList(lenghtes.Trim()).Select(x => x.ToString()));
            return lenghtes;
        }


        /// <summary>
        /// A single part must contain only digits or '+', and an empty part yields nothing, so
        /// "1,,2" gives "1", "2". In a range both bounds must have equal width, start must be below
        /// end, and at most 21 values are allowed. Leading zeros are kept: "08-11" gives "08",
        /// "09", "10", "11", while "5-5" or "8-011" throws.
        /// </summary>
        private string[] ParseStringRange(string part)
        {
            string[] pp = part.Split('-').Select(x => x.Trim()).ToArray();
            if (pp.Length == 1)
            {
                if (string.IsNullOrWhiteSpace(pp[0]))
                    return System.Array.Empty<string>();
                if (!pp[0].All(x => "+0123456789".Contains(x)))
                    throw new Exception();
                return new string[] { pp[0] };
            }
            else
            {
                if (pp[0].Length != pp[1].Length)
                    throw new Exception();
                var start = int.Parse(pp[0]);
                var end = int.Parse(pp[1]);
                if (start >= end || end - start > 20)
                    throw new Exception();
                return Enumerable.Range(start, end - start + 1).Select(x => x.ToString().PadLeft(pp[0].Length, '0')).ToArray();
            }
        }
        private string[] ParseStringList(string rangesString)
        {
            List<string> ranges = new List<string>();
            foreach (var item in rangesString.Split(','))
            {
                ranges.AddRange(ParseStringRange(item));
            }
            return ranges.ToArray();
        }


        /// <summary>
        /// Lengths need plain digits and have no width check. "3, 5-7" normalises to "3, 5, 6, 7",
        /// and "09-11" gives 9, 10, 11 with the zero dropped. Duplicates and input order are kept.
        /// </summary>
        private int[] ParseIntRange(string part)
        {
            string[] pp = part.Split('-').Select(x => x.Trim()).ToArray();
            if (pp.Length == 1)
            {
                if (string.IsNullOrWhiteSpace(pp[0]))
                    return System.Array.Empty<int>();
                if (!pp[0].All(x => char.IsAsciiDigit(x)))
                    throw new Exception();
                return [int.Parse(pp[0])];
            }
            else
            {
                var start = int.Parse(pp[0]);
                var end = int.Parse(pp[1]);
                if (start >= end || end - start > 20)
                    throw new Exception();
                return Enumerable.Range(start, end - start + 1).ToArray();
            }
        }
        private int[] ParseIntList(string rangesString)
        {
            List<int> ranges = new List<int>();
            foreach (var item in rangesString.Split(','))
            {
                ranges.AddRange(ParseIntRange(item));
            }
            return ranges.ToArray();
        }



        internal void Save(Statistics statistics)
        {
            statistics[CALLTYPE_TYPE] = ((int)Type).ToString();
            // rule_id reuses the numeric type value, so the id always equals rule_type.
            statistics[CALLTYPE_ID] = statistics[CALLTYPE_TYPE];
            statistics[CALLTYPE_NAME] = Type.ToString();
            statistics[CALLTYPE_PREFIX] = Prefixes;
            statistics[CALLTYPE_LENGTH] = Lengthes.ToString();
            statistics.update();
        }
        internal void Load(Statistics statistics)
        {
            // Type is set before the setters run, and Prefixes before Lengthes. If a stored list
            // fails to parse, the fields assigned earlier keep their new values.
            Type = (CallType)int.Parse(statistics[CALLTYPE_TYPE]);
            Prefixes = statistics[CALLTYPE_PREFIX];
            Lengthes = statistics[CALLTYPE_LENGTH];
        }
    }
}
