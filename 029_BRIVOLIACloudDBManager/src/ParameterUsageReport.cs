/*
 * Tracks where named parameters are used in a script, keyed by name, and sorts them into in-use,
 * undefined, unused and multiply used views.
 */
using GenericUtilsNet;
using System.Collections.Generic;
using System.Linq;

namespace _BRIVOLIACloudDBManager
{
    public struct ParameterUsage
    {
        public int line { get; set; }
        public int column { get; set; }
        public bool Undefined { get; set; }
    }

    public class ParameterUsageReport
    {
        /// <summary>
        /// Stays null after the parameterless constructor or a null dictionary until it is
        /// assigned; PutEntry and every view need it set.
        /// </summary>
        public Dictionary<string, List<ParameterUsage>> Report { get; internal set; }
        internal ParameterUsageReport(Dictionary<string, object> parameters)
        {
            if (parameters != null)
            {
                // Seeds every known name with an empty list, so known names start out as unused.
                Report = parameters.ToDictionary(
                    x => x.Key,
                    x => new List<ParameterUsage>() );
            }
        }
        internal ParameterUsageReport()
        {
        }

        /// <summary>
        /// An unknown name gets a new list whose first entry is flagged Undefined, while later uses
        /// of any name add unflagged entries, so only the first entry tells the two kinds apart.
        /// </summary>
        public void PutEntry(string Name, int line, int column)
        {
            Report.TryGetValue(Name, out List<ParameterUsage> entry);
            if (entry == null)
            {
                Report[Name] = entry = new List<ParameterUsage>()
                {
                    new ParameterUsage { line = line, column = column, Undefined = true }
                };
                return;
            }
            entry.Add(new ParameterUsage { line = line, column = column });
        }

        public Dictionary<string, List<ParameterUsage>> InUse => Report.Where(x => x.Value.Count > 0 && !x.Value.First().Undefined).ToDictionary(x => x.Key, x => x.Value);
        /// <summary>
        /// Leaves out names that start with a digit or are all lowercase or all uppercase; e.g.
        /// "CustomerId" is listed, while "id", "ID" and "1st" are not.
        /// </summary>
        public Dictionary<string, List<ParameterUsage>> Undefined => Report.Where(x => x.Value.Count > 0 && x.Value.First().Undefined && !char.IsAsciiDigit(x.Key[0]) && !x.Key.All(c => char.IsLower(c)) && !x.Key.All(c => char.IsUpper(c))).ToDictionary(x => x.Key, x => x.Value);
        public Dictionary<string, List<ParameterUsage>> Unused => Report.Where(x => x.Value.Count == 0).ToDictionary(x => x.Key, x => x.Value);
        public Dictionary<string, List<ParameterUsage>> MultipleUsage => Report.Where(x => x.Value.Count > 1 && !x.Value.First().Undefined).ToDictionary(x => x.Key, x => x.Value);
    }
}
