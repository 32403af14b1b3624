/*
 * Gives each tile exactly one box, created with the tile so it is never null.
 */
namespace _torreLin.TifToPDF
{
    class T2P_TILE
    {
        public T2P_BOX tile_box = new T2P_BOX();
    }
}
