/*
 * Two data-only structs; a default instance holds zero numbers, false flags and, for MistLostItem,
 * a null Prefab.
 */
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public struct MistItem
    {
        public bool Teleportable;

        public int ToolTier;

        public bool QuestItem;

        public int Stack;
    }

    public struct MistLostItem
    {
        public string Prefab;
        public int Stack;
        public int Quality;
        public int Variant;
        public bool Equipped;
    }
}
