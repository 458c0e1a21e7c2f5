using System.Windows.Media;

namespace ValraRel
{
    public static class ColorUtils
    {
        /// <summary>
        /// Inverts each channel, for example (10,200,255) gives (245,55,0); alpha is reset to
        /// opaque by FromRgb.
        /// </summary>
        public static Color GetComplement(Color color)
        {
            byte r = color.R;
            byte g = color.G;
            byte b = color.B;
            r = (byte)(255 - r);
            g = (byte)(255 - g);
            b = (byte)(255 - b);
            return Color.FromRgb(r, g, b);
        }

    }
}
