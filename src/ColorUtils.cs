/*
 * Returns the opaque color whose red, green and blue are each 255 minus the input's, so (0, 128,
 * 255) becomes (255, 127, 0).
 */
using System.Windows.Media;

namespace ValraRel
{
    public static class ColorUtils
    {
        public static Color GetComplement(Color color)
        {
            return Color.FromRgb((byte)(255 - color.R), (byte)(255 - color.G), (byte)(255 - color.B));
        }

    }
}
