/*
 * Holds two result collections: an initially empty set of strings, and a dictionary of extensions
 * keyed by string. Both can be replaced through their setters.
 */
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Synchronization
{
    public class UpdateResults
    {
        public UpdateResults()
        {
            ActiveSynchronizedExtensions = new HashSet<string>();
            CreatedOrChanged = new Dictionary<string, Extension>();
        }

        public HashSet<string> ActiveSynchronizedExtensions { get; set; }
        public IDictionary<string, Extension> CreatedOrChanged { get; set; }
    }
}
