using System.IO;

namespace GenericUtilsNet.CustomStreams
{
    /// <summary>An in-memory copy of a file handed to the restore listeners.</summary>
    public class ProgressMemoryStream : MemoryStream
    {
    }
}
