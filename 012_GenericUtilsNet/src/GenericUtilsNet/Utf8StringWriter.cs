using System.IO;
using System.Text;

namespace GenericUtilsNet
{
    /// <summary>A StringWriter that reports UTF-8, so XML written to it declares encoding="utf-8".</summary>
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
