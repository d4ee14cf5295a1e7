/*
 * Plain data records for layout capture: a placement operation, an object captured from the world,
 * and the capture result that pairs a layout file with its frame and a few counts.
 */
using System;

namespace ZaltaVel.Logic.Layouts47
{
    public sealed class PlaceOp47 { public string Text; public float X, Y, Z; public int Flags; public bool IsStandIn, IsOrigin; public string Prefab = "", Part = ""; public float Scale = 1f; public Q47 Rot = Q47.Identity; public int Floor = -1; }

    public sealed class CapturedObject47 { public float X, Y, Z; public bool Tagged; public int Flags; public string Prefab = "", Text = "", Part = ""; public float Scale = 1f; public Q47 Rot = Q47.Identity; public int Floor = -1; }

    public sealed class CaptureResult47
    {
        public LayoutFile47 Layout;
        public Frame47 Frame;
        public bool FromOriginSign;
        public int Inherited;
        public int ExtraOriginSigns;
    }
}
