/*
 * Holds a rectangle as two corner points plus a nine-float matrix, allocated for every box.
 */
namespace _torreLin.TifToPDF
{
    class T2P_BOX
    {
        public float x1;
        public float y1;
        public float x2;
        public float y2;
        public float[] mat = new float[9];
    }
}
