// Stand-in for the host's colour helper (Maps.Common.Various.ColorUtilities).
using System.Drawing;

namespace Maps.Common.Various
{
    public static class ColorUtilities
    {
        // Black on a light background, white on a dark one, by perceived brightness (Rec. 601
        // weights).
        public static Color DetermineTextColor(Color background)
        {
            double brightness = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
            return brightness > 127.5 ? Color.Black : Color.White;
        }
    }
}
