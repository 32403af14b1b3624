/*
 * Holds the settings for one file location: a nullable FileSystemType plus separate path and
 * credential fields for local, SharePoint, FTP, network share, SFTP and Gb storage. Every field is
 * nullable, so a payload can carry only the group it needs. The DataContract name sets the wire
 * name to LocationSettings.
 */
using System.Runtime.Serialization;
using _BRIVOLIA.Filesystem;
using XAPI.Validators;
namespace XAPI.Models;
[DataContract(Name = "LocationSettings")]
public record XLocationSettings
{
    [DataMember]
    public FileSystemType? FileSystemType { get; init; }
    [DataMember]
    [LongString]
    public string? LocalPath { get; init; }

    [DataMember]
    [LongString]
    public string? SharePointPath { get; init; }

    [DataMember]
    [LongString]
    public string? FtpPath { get; init; }

    /// <summary>
    /// User strings start as empty text and secrets as empty concealed values, so an instance
    /// created in code without them holds empties rather than null; the path fields, except GbPath,
    /// start as null.
    /// </summary>
    [DataMember]
    [LongString]
    public string? FtpUser { get; init; } = string.Empty;

    [DataMember]
    public ConcealedPassword? FtpPassword { get; init; } = ConcealedPassword.Empty();

    [DataMember]
    public bool? FtpValidateCertificate { get; init; }

    [DataMember]
    [LongString]
    public string? NsPath { get; init; }
    [DataMember]
    [LongString]
    public string? NsDomain { get; init; }

    [DataMember]
    [LongString]
    public string? NsUser { get; init; } = string.Empty;

    [DataMember]
    public ConcealedPassword? NsPassword { get; init; } = ConcealedPassword.Empty();

    [DataMember]
    [LongString]
    public string? SftpPath { get; init; }

    [DataMember]
    [LongString]
    public string? SftpUser { get; init; } = string.Empty;

    [DataMember]
    public ConcealedPassword? SftpPassword { get; init; } = ConcealedPassword.Empty();

    /// <summary>
    /// The private key is carried as a concealed data file, the same type as GbJson, rather than as
    /// a ConcealedPassword.
    /// </summary>
    [DataMember]
    public XConcealedDataFile? SftpPrivateKey { get; init; } = XConcealedDataFile.Empty();

    [DataMember]
    public XConcealedDataFile? GbJson { get; init; } = XConcealedDataFile.Empty();

    [DataMember]
    [LongString]
    public string? GbPath { get; init; } = string.Empty;
}
