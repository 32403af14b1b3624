/*
 * Holds one mail attachment backed either by a file path or by bytes in memory. String and stream
 * inputs are converted to bytes at construction, while a file path is read only when GetBytes or
 * GetStream is called, and it is read again on each call.
 */
using System.Text;

namespace _BRIVOLIA.Mail
{
  /// <summary>
  /// Represents an attachment to an email message.
  /// </summary>
  public class Attachment
  {
    private readonly string _filePath;
    private readonly byte[] _content;
    public string Name { get; }
    public string ContentType { get; }
    public string? ContentId { get; set; }

    public DateTimeOffset LastModifiedDateTime { get; }

    public bool IsAttachment { get; set; } = true;

    /// <summary>
    /// The content type is always octet-stream here. The timestamp is the file's last write time if
    /// the file exists at construction, otherwise the current time.
    /// </summary>
    public Attachment( string filePath, string? filename = null )
    {
        _filePath = filePath;
        LastModifiedDateTime = File.Exists(filePath) ? new DateTimeOffset( File.GetLastWriteTimeUtc( filePath ) ) : DateTimeOffset.UtcNow;
        Name = filename ?? Path.GetFileName( filePath );
        ContentType = "application/octet-stream";
    }

    public Attachment( byte[] content, string name, string contentType )
    {
        LastModifiedDateTime = DateTimeOffset.UtcNow;
        _content = content;
        Name = name;
        ContentType = contentType;
    }

    public Attachment(string content, string name, string contentType) : this(Encoding.UTF8.GetBytes(content), name, contentType)
    {

    }

    public Attachment( Stream contentStream, string name, string contentType ) : this( contentStream.ReadAllBytes(), name, contentType ) { }

    public byte[] GetBytes()
    {
        if( _content != null )
        {
            return _content;
        }
        else if( _filePath != null )
        {
           return File.ReadAllBytes( _filePath );
        }
        else
        {
            throw new Exception( "Either content or filepath shouldn't be null" );
        }
    }

    /// <summary>
    /// In-memory content is wrapped in a new stream, while a file is opened read-only and others
    /// may still read and write it. The caller disposes the returned stream.
    /// </summary>
    public Stream GetStream()
    {
      if( _content != null )
        return new MemoryStream( _content );

      if( _filePath != null )
        return File.Open(_filePath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);

      throw new Exception( "Either content or filepath shouldn't be null" );
    }
  }
}
