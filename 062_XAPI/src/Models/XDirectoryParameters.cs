/*
 * Names a directory by its path and filesystem type, plus a free-form Json string that carries no
 * validation.
 */
using _BRIVOLIA.Filesystem;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

[DataContract(Name = "DirectoryParameters")]
public class XDirectoryParameters
{
    [DataMember]
    [LongString]
    public string? Path { get; set; }

    /// <summary>
    /// Required rejects a null Filesystem.
    /// </summary>
    [DataMember]
    [Required]
    public FileSystemType? Filesystem { get; set; }

    [DataMember]
    public string? Json { get; set; }
}
