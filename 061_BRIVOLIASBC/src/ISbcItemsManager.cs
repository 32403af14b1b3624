/*
 * Operations the tracker uses to keep the entry table current from statistics and runtime-data
 * changes, plus lookups by name and an indexer that replaces entries.
 */
using System.Collections.Generic;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.SBC
{
    public interface ISbcItemsManager
    {
        ISbcEntries SbcItemStorage { get; }
        IEnumerable<SBC> GetAll();
        void UpdateSBC(Statistics stat);
        void AddSBC(Statistics stat);
        void RemoveSBC(Statistics stat);
        void RemoveSBC(string name);
        void SetConnection(SbcRuntimeData conn);
        void RemoveConnection(SbcRuntimeData conn);
        SBC this[string index] { get; set; }

        SBC Get(string id);
    }
}
