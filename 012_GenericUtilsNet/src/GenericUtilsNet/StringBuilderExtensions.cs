using System.Text;

namespace GenericUtilsNet
{
    public static class StringBuilderExtensions
    {
        /// <summary>
        /// Appends the value followed by a Linux line end ("\n") whatever the platform, for files
        /// read on Linux devices.
        /// </summary>
        public static StringBuilder AppendLinuxLine(this StringBuilder builder, string value = null)
        {
            return builder.Append(value).Append('\n');
        }
    }
}
