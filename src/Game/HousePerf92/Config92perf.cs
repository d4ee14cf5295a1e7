/*
 * Registers the four building-look settings in the HouseCatalogue section and exposes their values
 * through read-only properties that clamp them and fall back to defaults when Bind has not run
 * yet. Changing TrimSmallShadows, SmallPieceSize or SmallPieceDrawDistance re-applies the look to
 * every placed piece at once through Perf92Game.SettingsChanged.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.Catalogue92;

namespace ZaltaVel.Game.HousePerf92
{
    internal static class Config92perf
    {
        internal static ConfigEntry<bool> TrimSmallShadows;
        internal static ConfigEntry<float> SmallPieceSize, SmallPieceDrawDistance, SmokeAmount;

        /// <summary>
        /// Call once with the plugin's ConfigFile. The section and key strings are how saved values
        /// are found again, so renaming one starts that setting over from its default.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            TrimSmallShadows = cfg.Bind("HouseCatalogue", "TrimSmallShadows", false,
                new ConfigDescription("P-VAMP-92: your own setting. On = small building pieces (shorter than SmallPieceSize) cast no shadows, which makes big bases faster to draw. Off = the game's normal shadows."));
            SmallPieceSize = cfg.Bind("HouseCatalogue", "SmallPieceSize", 1.0f,
                new ConfigDescription("P-VAMP-92: your own setting. A building piece whose longest side is under this many metres counts as small (for TrimSmallShadows and SmallPieceDrawDistance). 1.0 = 1 m beams, poles and smaller (a piece of this size counts; P-VAMP-93).",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            SmallPieceDrawDistance = cfg.Bind("HouseCatalogue", "SmallPieceDrawDistance", 0f,
                new ConfigDescription("P-VAMP-92: your own setting. Small building pieces are hidden when they are farther away than this many metres (0 = off, the game's normal distance; 1 to 9 count as 10). Try 60 in a big base.",
                    new AcceptableValueRange<float>(0f, 500f)));
            SmokeAmount = cfg.Bind("HouseCatalogue", "SmokeAmount", 1.0f,
                new ConfigDescription("P-VAMP-92: your own setting. How much smoke fires, kilns and smelters make: 1 = normal, 0.5 = half, 0 = none. Only the look: a fire under a roof without a smoke hole still goes out as normal.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // SmokeAmount gets no handler here. The smoke code reads Smoke at each new smoke
            // spawn, so a change takes effect on the next spawn without a sweep.
            TrimSmallShadows.SettingChanged += (s, e) => Perf92Game.SettingsChanged();
            SmallPieceSize.SettingChanged += (s, e) => Perf92Game.SettingsChanged();
            SmallPieceDrawDistance.SettingChanged += (s, e) => Perf92Game.SettingsChanged();
        }

        /// <summary>
        /// Each property tolerates a null entry and feeds the same defaults as Bind (false, 1, 0,
        /// 1) to the Perf92 helpers, so code that runs before Bind still gets a usable value.
        /// </summary>
        internal static bool Trim { get { return TrimSmallShadows != null && TrimSmallShadows.Value; } }
        internal static float Size { get { return Perf92.ClampSize(SmallPieceSize == null ? 1f : SmallPieceSize.Value); } }
        internal static float Distance { get { return Perf92.DrawDistance(SmallPieceDrawDistance == null ? 0f : SmallPieceDrawDistance.Value); } }
        internal static float Smoke { get { return Perf92.ClampAmount(SmokeAmount == null ? 1f : SmokeAmount.Value); } }
    }
}
