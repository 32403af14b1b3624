using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace GenericUtilsNet
{
    public static class EncodingHelper
    {
        [DllImport("kernel32.dll")]
        [SupportedOSPlatform("windows")]
        public static extern int GetSystemDefaultLCID();

        static EncodingHelper()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static Encoding GetConsoleEncoding()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // there is no "get codepage" in windows
                    CultureInfo languageInfo = CultureInfo.GetCultureInfo(GetSystemDefaultLCID());
                    return Encoding.GetEncoding(languageInfo.TextInfo.OEMCodePage);
                }
                catch
                {
                    // If not possible to detect use utf8, 
                    // (should work in 99% of the cases, since CP utf8 unsupported in windows) 
                }
            }

            return Encoding.UTF8;
        }
    }
}
