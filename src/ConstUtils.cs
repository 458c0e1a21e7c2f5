/*
 * Holds two opacity values, 0.2 and 1, each both as a field and as a get-only static property that
 * copies the field once at type initialization.
 */
namespace ValraRel
{
    public static class ConstUtils
    {
        /// <summary>
        /// 20 percent visible.
        /// </summary>
        public const double OPACITY_20_PERCENT = 0.2;

        /// <summary>
        /// 100 percent visible.
        /// </summary>
        public static readonly double OPACITY_100_PERCENT = 1;

        public static double Opacity_20percent { get; } = OPACITY_20_PERCENT;

        public static double Opacity_100percent { get; } = OPACITY_100_PERCENT;
    }
}
