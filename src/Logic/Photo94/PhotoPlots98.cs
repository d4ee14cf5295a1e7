using System.Globalization;

namespace ZaltaVel.Logic.Photo94
{
    // How many plots stood with a building and how many were empty.
    public static class PhotoPlots98
    {
        public const int Seed = 0;

        public static string Text(int built, int empty)
        {
            // With no plots at all the text is empty. The empty count shows only when it is above
            // zero.
            if (built + empty <= 0) { return ""; }
            return "Plots: " + built.ToString(CultureInfo.InvariantCulture) + " with a building"
                   + (empty > 0 ? ", " + empty.ToString(CultureInfo.InvariantCulture) + " empty" : "");
        }
    }
}
