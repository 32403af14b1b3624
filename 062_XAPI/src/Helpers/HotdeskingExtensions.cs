/*
 * Picks an unused hotdesking number: collects existing hotdesking extension numbers into a set,
 * then steps a digit string with DnGenerator.IncrementStringDigits, prefixing "HD", until the
 * result is not in the set.
 */
using ExtensionUtils;
using System.Collections.Immutable;
using System.Linq;
using SOLLAVEX.Configuration;

namespace XAPI.Helpers
{
    public static class HotdeskingExtensions
    {
        public static string AllocateHotdeskingNumber(this IPhoneSystem phoneSystem)
        {
            using (var extensionsNumbers = phoneSystem.GetExtensions().GetDisposer(e => e.IsHotdesking()))
            {
                var extensionNumbersSet = extensionsNumbers.Select(d => d.Number).ToImmutableHashSet();
                string result;
                // The string is incremented before the first check, so the seed itself is never
                // returned.
                var hdNumberOnly = "00000";
                do
                {
                    hdNumberOnly = DnGenerator.IncrementStringDigits(hdNumberOnly);
                    result = "HD" + hdNumberOnly;
                }
                while (extensionNumbersSet.Contains(result));

                return result;
            }
        }
    }
}
