using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// Represents the garbage collection settings.
/// </summary>
[DataContract(Name = "GarbageCollect")]
public class XGarbageCollect
{
    /// <summary>
    /// Gets or sets the garbage collection generation.
    /// </summary>
    [DataMember]
    public int Generation { get; set; }

    /// <summary>
    /// Gets or sets the garbage collection mode.
    /// </summary>
    [DataMember]
    public System.GCCollectionMode Mode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the garbage collection blocks the app.
    /// </summary>
    [DataMember]
    public bool Blocking { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the garbage collection should compact the heap.
    /// </summary>
    [DataMember]
    public bool Compacting { get; set; }
}
