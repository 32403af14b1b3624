using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// Groups properties for invididual directories.
/// </summary>
[DataContract(Name = "SystemDirectory")]
public class XSystemDirectory
{
    /// <summary>
    /// The directory's path.
    /// </summary>
    [DataMember]
    public string Path { get; set; }

    /// <summary>
    /// The directory's subdirectories.
    /// </summary>
    [DataMember]
    public string[] Dirs { get; set; }
}
