/*
 * Decides from facts the caller has already gathered whether lair protection covers a piece or
 * terrain. The seven-argument Protects first applies two exemptions: anything at the spot, and a
 * marked piece with a nonzero creator that is not the lair door. Everything else goes to the
 * six-argument rules, which exclude some kinds entirely, always protect marked pieces and lair
 * doors, and otherwise protect only creatorless things inside a volume.
 */
using System;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>Which pieces and terrain lair protection covers. No Unity either.</summary>
    public static class Protect45
    {
        public const string ProtectedToken = "$vg_msg_l45_protected";
        public const string KeyIsle = "vg_l45_isle";
        public const string KeySpot = "vg_l45_spot";

        // Terrain is protected inside any volume.
        public static bool ProtectsTerrain(bool inVolume)
        {
            return inVolume;
        }

        public static bool IsSkyOwner(string owner)
        {
            // The prefix test is ordinal and case-sensitive: "SkyIsle" matches, "sky" does not,
            // and null is false.
            return owner != null && owner.StartsWith("Sky", StringComparison.Ordinal);
        }

        public static bool NeverProtected(ProtectKind45 kind)
        {
            // These five kinds are never protected, even when marked, when they are the lair door,
            // or when they stand inside a volume.
            return kind == ProtectKind45.Container || kind == ProtectKind45.Character
                || kind == ProtectKind45.Tree || kind == ProtectKind45.Pickable || kind == ProtectKind45.Spawner;
        }

        // Nothing at the spot is protected, nor a marked piece that someone built unless it is the lair door.
        public static bool Protects(ProtectKind45 kind, bool marked, bool lairDoor, long creator, bool inVolume, string volumeOwner, bool spot)
        {
            if (spot)
                return false;
            // For example, a marked piece with creator 42 that is not the door is unprotected
            // here. The six-argument overload alone would protect it.
            if (marked && creator != 0 && !lairDoor)
                return false;
            return Protects(kind, marked, lairDoor, creator, inVolume, volumeOwner);
        }

        public static bool Protects(ProtectKind45 kind, bool marked, bool lairDoor, long creator, bool inVolume, string volumeOwner)
        {
            if (NeverProtected(kind))
                return false;
            // Marked pieces and lair doors are protected even outside any volume.
            if (marked || lairDoor)
                return true;
            if (!inVolume || creator != 0)
                return false;
            if (kind == ProtectKind45.Target)
                return true;
            // Inside a volume with no creator, Target is always protected. Other kinds are
            // protected only when the volume's owner does not start with "Sky", so an owner of ""
            // protects them and "SkyIsle" does not.
            return !IsSkyOwner(volumeOwner);
        }
    }
}
