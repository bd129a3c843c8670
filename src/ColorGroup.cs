/*
 * Holds one palette entry: a tag and its R, G, B values.
 */
namespace PaintMagic
{
    public class ColorGroup
    {
        public string tag;
        public int R;
        public int G;
        public int B;
    }
}
