using System.Text;

namespace GenericUtilsNet
{
    /// <summary>Encoding of zip entry names: UTF-8 without byte order mark, so names outside ASCII survive a backup and restore.</summary>
    public class ZipEntryNameEncoder : UTF8Encoding
    {
        public ZipEntryNameEncoder() : base(false)
        {
        }
    }
}
