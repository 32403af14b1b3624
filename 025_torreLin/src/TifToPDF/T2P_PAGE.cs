/*
 * Describes one page of the TIFF being converted: the directory it comes from, its page number,
 * tile count and sizes, edge-tile sizes and the array of tiles.
 */
using System.Runtime.CompilerServices;

using BitMiracle.LibTiff.Classic;

namespace _torreLin.TifToPDF
{
    using static TifToPDF.Tiff2PdfConstants;

    class T2P_PAGE
    {
        public short page_directory;
        public int page_number;
        public int page_tilecount;
        public int page_extra;
        public int tiles_tilewidth;
        public int tiles_tilelength;
        public int tiles_tilecountx;
        public int tiles_tilecounty;
        public int tiles_edgetilewidth;
        public int tiles_edgetilelength;
        public T2P_TILE[] tiles_tiles;
    }
}
