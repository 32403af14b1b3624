/*
 * Holds shared constant values for the tiff2pdf code, a module name, a unit size and a client-data
 * error message; the private constructor blocks instances.
 */
using System.Runtime.CompilerServices;

namespace _torreLin.TifToPDF
{
    using BitMiracle.LibTiff.Classic;

    class Tiff2PdfConstants
    {
        public const string TIFF2PDF_MODULE = "tiff2pdf";
        public const float PS_UNIT_SIZE = 72.0f;
        public const string UnexpectedClientData = "Unexpected type of client data";

        private Tiff2PdfConstants()
        {
        }
    }
}
