/*
 * Shared store of entries keyed by name, with a change event and the Notify call the manager uses
 * to report changes.
 */
using System;
using System.Collections.Concurrent;

namespace _BRIVOLIA.SBC
{
    public interface ISbcEntries
    {
        event EventHandler<SbcChangedEventArgs> StatusChanged;
        ConcurrentDictionary<string, SBC> SbcEntries { get; set; }
        void Notify( object e, SbcChangedEventArgs args );
    }
}
