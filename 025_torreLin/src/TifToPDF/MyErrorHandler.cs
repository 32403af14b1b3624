/*
 * Sends LibTiff errors and warnings to the application log, prefixed with the module name, and
 * passes the library's format string and arguments through.
 */
using BitMiracle.LibTiff.Classic;

namespace _torreLin.TifToPDF
{
    class MyErrorHandler : TiffErrorHandler
    {
        public override void ErrorHandler(Tiff tif, string module, string fmt, params object[] ap)
        {
            LoggerNet.Log.Error(module + ": " + fmt, ap);
        }

        public override void WarningHandler(Tiff tif, string module, string fmt, params object[] ap)
        {
            LoggerNet.Log.Warn(module + ": " + fmt, ap);
        }
    }
}
