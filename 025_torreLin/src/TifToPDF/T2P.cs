/*
 * The TIFF-to-PDF core the fax processor drives (validate, then write_pdf): every directory (page) of
 * the input TIFF becomes one PDF page holding the page as a gray image (8 bits, uncompressed, or
 * Flate-compressed when m_pdf_defaultcompression asks for ZIP), sized from the TIFF's resolution
 * (72 dpi when it has none). The PDF bytes go out through m_stream (MyStream), which writes them to
 * m_outputfile and counts them in m_outputwritten; m_error tells the caller the conversion failed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using BitMiracle.LibTiff.Classic;

namespace _torreLin.TifToPDF
{
    /// <summary>
    /// Turns each page of a TIFF into one gray PDF page; call validate first, because write_pdf
    /// relies on the page count it stores and does nothing once m_error is set.
    /// </summary>
    class T2P
    {
        public bool m_testFriendly;
        public t2p_compress_t m_pdf_defaultcompression = t2p_compress_t.T2P_COMPRESS_NONE;
        public bool m_outputdisable;
        public Stream m_outputfile;
        public long m_outputwritten;
        public bool m_error;
        public TiffStream m_stream = new MyStream();

        private short m_pagecount;

        /// <summary>
        /// Runs once, before the first use of T2P, so every later libtiff call in the process
        /// reports through MyErrorHandler.
        /// </summary>
        static T2P()
        {
            Tiff.SetErrorHandler(new MyErrorHandler());
        }

        /// <summary>Checks the input before writing: it must hold at least one page of a known size.</summary>
        public void validate(Tiff input)
        {
            // Each validate call clears m_error, so an earlier failure doesn't carry over to a new
            // input.
            m_error = false;
            m_pagecount = input.NumberOfDirectories();
            if (m_pagecount == 0)
            {
                LoggerNet.Log.Error("{0}: no pages in input", Tiff2PdfConstants.TIFF2PDF_MODULE);
                m_error = true;
            }
            // Stops at the first page without a width or height, and leaves the input on the last
            // page it checked.
            for (short i = 0; i < m_pagecount && !m_error; i++)
            {
                input.SetDirectory(i);
                if (input.GetField(TiffTag.IMAGEWIDTH) == null || input.GetField(TiffTag.IMAGELENGTH) == null)
                {
                    LoggerNet.Log.Error("{0}: page {1} has no size", Tiff2PdfConstants.TIFF2PDF_MODULE, i);
                    m_error = true;
                }
            }
        }

        /// <summary>Writes the PDF of all pages of the input; sets m_error when a page can't be read.</summary>
        public void write_pdf(Tiff input, Tiff output)
        {
            if (m_error)
                return;
            var offsets = new List<long>();
            // Offsets are counted from this point, so bytes already counted in m_outputwritten
            // don't shift the xref positions.
            long start = m_outputwritten;
            void Write(string text) => WriteBytes(Encoding.ASCII.GetBytes(text));
            void WriteBytes(byte[] bytes) => m_stream.Write(this, bytes, 0, bytes.Length);
            void BeginObject()
            {
                // The object number is the count after adding, so objects must be written in
                // exactly the numbered order. Page p is object 3+3p, its contents 4+3p and its
                // image 5+3p; page 1 is therefore 6, 7 and 8.
                offsets.Add(m_outputwritten - start);
                Write(string.Format(CultureInfo.InvariantCulture, "{0} 0 obj\n", offsets.Count));
            }

            // objects: 1 catalog, 2 pages, then per page: page, contents, image
            Write("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            BeginObject();
            Write("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            BeginObject();
            var kids = string.Join(" ", Enumerable.Range(0, m_pagecount).Select(p => (3 + 3 * p) + " 0 R"));
            Write($"<< /Type /Pages /Count {m_pagecount} /Kids [ {kids} ] >>\nendobj\n");
            for (short page = 0; page < m_pagecount; page++)
            {
                input.SetDirectory(page);
                int width = input.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                int height = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                float xres = input.GetField(TiffTag.XRESOLUTION)?[0].ToFloat() ?? 0;
                float yres = input.GetField(TiffTag.YRESOLUTION)?[0].ToFloat() ?? 0;
                if (xres <= 0) xres = Tiff2PdfConstants.PS_UNIT_SIZE;
                if (yres <= 0) yres = Tiff2PdfConstants.PS_UNIT_SIZE;
                // A resolution given per centimetre times 2.54 gives it per inch; for example, 80
                // per cm becomes 203.2 per inch.
                if (input.GetField(TiffTag.RESOLUTIONUNIT)?[0].ToInt() == (int)ResUnit.CENTIMETER)
                {
                    xres *= 2.54f;
                    yres *= 2.54f;
                }
                var raster = new int[width * height];
                // TOPLEFT puts the top row first in the buffer, which is the row order a PDF image
                // expects.
                if (!input.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                {
                    LoggerNet.Log.Error("{0}: can't read page {1}", Tiff2PdfConstants.TIFF2PDF_MODULE, page);
                    m_error = true;
                    return;
                }
                var gray = new byte[width * height];
                for (int i = 0; i < raster.Length; i++)
                {
                    int rgba = raster[i];
                    // The weights add up to 1000, so white (255,255,255) stays 255 and the result
                    // always fits in a byte.
                    gray[i] = (byte)((Tiff.GetR(rgba) * 299 + Tiff.GetG(rgba) * 587 + Tiff.GetB(rgba) * 114) / 1000);
                }
                var filter = "";
                if (m_pdf_defaultcompression == t2p_compress_t.T2P_COMPRESS_ZIP)
                {
                    using var packed = new MemoryStream();
                    // leaveOpen keeps packed usable after the zlib stream is disposed; disposing
                    // it flushes the compressed tail before ToArray.
                    using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                        zlib.Write(gray);
                    gray = packed.ToArray();
                    filter = " /Filter /FlateDecode";
                }

                // Pixels divided by dots per inch give inches, and PS_UNIT_SIZE turns inches into
                // page units. A page 1728 pixels wide at 204 dpi is about 8.47 inches wide.
                float pageWidth = width * Tiff2PdfConstants.PS_UNIT_SIZE / xres;
                float pageHeight = height * Tiff2PdfConstants.PS_UNIT_SIZE / yres;
                int pageObject = 3 + 3 * page;
                string size = string.Format(CultureInfo.InvariantCulture, "{0:0.####} {1:0.####}", pageWidth, pageHeight);
                BeginObject();
                Write($"<< /Type /Page /Parent 2 0 R /MediaBox [ 0 0 {size} ] /Contents {pageObject + 1} 0 R /Resources << /XObject << /Im{page + 1} {pageObject + 2} 0 R >> >> >>\nendobj\n");
                // Reusing the formatted size means the cm matrix scales the unit image square to
                // exactly the MediaBox.
                string content = $"q {size.Split(' ')[0]} 0 0 {size.Split(' ')[1]} 0 0 cm /Im{page + 1} Do Q\n";
                BeginObject();
                // The content is ASCII, so its character count equals its byte length.
                Write($"<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n");
                BeginObject();
                Write($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceGray /BitsPerComponent 8{filter} /Length {gray.Length} >>\nstream\n");
                WriteBytes(gray);
                Write("\nendstream\nendobj\n");
            }

            long xref = m_outputwritten - start;
            var table = new StringBuilder();
            // Entry 0 is the required free entry, so the table and /Size both hold one more entry
            // than there are objects.
            table.Append($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            // m_testFriendly leaves out the /Info entry, so the output bytes don't depend on the
            // producer.
            var info = m_testFriendly ? "" : " /Info << /Producer (tiff2pdf) >>";
            table.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R{info} >>\nstartxref\n{xref}\n%%EOF\n");
            Write(table.ToString());
        }
    }
}
