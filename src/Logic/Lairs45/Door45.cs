using System;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>Lair door rules: when the doors stand open, who may open them, and
    /// when they shut again. No Unity, no I/O.</summary>
    public static class Door45
    {
        /// <summary>How long a lair door stays open before it shuts itself.</summary>
        public const float DefaultAutoCloseSeconds = 10f;
        /// <summary>How far past the threshold still counts as outside.</summary>
        public const float DefaultInsideMargin = 0.25f;
        public const float AltarSearchRadius = 120f;
        public const float AltarSearchHeight = 60f;

        public const string ShutToken = "$vg_msg_l45_door_shut";

        /// <summary>An altar counts only within AltarSearchHeight above or below.</summary>
        public static bool AltarCounts(float dy) =>
            !float.IsNaN(dy) && Math.Abs(dy) <= AltarSearchHeight;

        /// <summary>An override wins; otherwise the blood moon decides.</summary>
        public static bool ShouldBeOpen(bool bloodMoon, DoorOverride45 o)
        {
            if (o == DoorOverride45.Open)
            {
                return true;
            }
            if (o == DoorOverride45.Closed)
            {
                return false;
            }
            return bloodMoon;
        }

        /// <summary>At dawn any override falls away.</summary>
        public static DoorOverride45 AtDawn(DoorOverride45 o) => DoorOverride45.None;

        /// <summary>How far along the door's swing-away direction a point lies, in metres:
        /// positive outside, negative inside.</summary>
        public static float Ahead(float px, float pz, float doorX, float doorZ, float fwdX, float fwdZ)
        {
            // fwd need not be unit length, since the result is divided by it. For example, door at
            // the origin, fwd (0,2) and point (0,3) gives 3.
            float len = (float)Math.Sqrt(fwdX * fwdX + fwdZ * fwdZ);
            if (len < 1e-5f)
            {
                // A zero-length forward puts every point on the threshold.
                return 0;
            }
            return ((px - doorX) * fwdX + (pz - doorZ) * fwdZ) / len;
        }

        /// <summary>Which side of the doorway the altar stands on; an altar not yet
        /// found counts as ahead.</summary>
        public static int AltarSide(
            bool altarFound, float altarX, float altarZ, float doorX, float doorZ, float fwdX, float fwdZ)
        {
            if (!altarFound)
            {
                // With no altar found, inside means ahead of the door.
                return 1;
            }
            // An altar exactly on the door line counts as ahead.
            return Ahead(altarX, altarZ, doorX, doorZ, fwdX, fwdZ) >= 0 ? 1 : -1;
        }

        /// <summary>Inside is the altar's side of the doorway, and only once past the
        /// margin, so standing on the threshold is outside.</summary>
        public static bool IsInside(
            float px, float pz, float doorX, float doorZ, float fwdX, float fwdZ, int altarSide, float margin)
        {
            float ahead = Ahead(px, pz, doorX, doorZ, fwdX, fwdZ);
            // A negative margin is read as 0, and a point exactly at the margin is inside. For
            // example, altarSide -1, margin 0.25 and ahead -0.3 give 0.3 ≥ 0.25, which is inside.
            return ahead * (altarSide >= 0 ? 1f : -1f) >= Math.Max(0f, margin);
        }

        /// <summary>What a press at any of a lair's doors does. An open door closes;
        /// with the doors open it opens; otherwise it opens only from inside.</summary>
        public static DoorUse45 Use(bool doorIsOpen, bool doorsOpen, bool inside)
        {
            // Order matters: a press on an open door always closes it, even from outside.
            if (doorIsOpen)
            {
                return DoorUse45.Close;
            }
            // While the doors are meant to be open, anyone may open one from either side.
            if (doorsOpen)
            {
                return DoorUse45.OpenMoon;
            }
            if (!inside)
            {
                return DoorUse45.Shut;
            }
            return DoorUse45.OpenInside;
        }

        /// <summary>Only a refused press is not allowed.</summary>
        public static bool Allowed(DoorUse45 u)
        {
            // Close, OpenMoon and OpenInside all pass.
            return u != DoorUse45.Shut;
        }

        /// <summary>An open door shuts itself, unless the doors are meant to be open,
        /// when asked to or after <c>autoCloseSeconds</c>.</summary>
        public static bool AutoClose(
            bool doorIsOpen, bool doorsOpen, bool justShut, double openForSeconds, float autoCloseSeconds)
        {
            // Never shuts while the doors are meant to be open.
            if (!doorIsOpen || doorsOpen)
            {
                return false;
            }
            // justShut closes at once. A negative delay is read as 0, so the door shuts on the
            // first check.
            return justShut || openForSeconds >= Math.Max(0, autoCloseSeconds);
        }
    }
}
