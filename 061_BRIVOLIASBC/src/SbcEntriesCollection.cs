/*
 * Keeps the known controllers keyed by string in a concurrent dictionary and raises StatusChanged
 * through Notify, which does nothing when no handler is subscribed.
 */
using System;
using System.Collections.Concurrent;

namespace _BRIVOLIA.SBC
{
    internal class SbcEntriesCollection : ISbcEntries
    {
        public ConcurrentDictionary<string, SBC> SbcEntries { get; set; } = new ConcurrentDictionary<string, SBC>();


        public void Notify(object e, SbcChangedEventArgs args) { StatusChanged?.Invoke(e, args); }

        public event EventHandler<SbcChangedEventArgs> StatusChanged;
    }
}
