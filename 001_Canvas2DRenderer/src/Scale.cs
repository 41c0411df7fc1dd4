/*
 * Global multipliers: Factor scales pen widths and dashes, and FontFactor scales label font sizes.
 */
using EasyCore;


namespace Canvas2DRenderer
{
    public class Scale {
        public Scale()
        {
        }

        public static float Factor = 1f;
        public static float FontFactor = 1f;
    }

}
