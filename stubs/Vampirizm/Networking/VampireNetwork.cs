// Stand-in for Vampirizm's networking of the vampire state: what each player's client publishes on its own ZDO
// (the vampire flag, blood, level, essences drunk, sacrifice bonuses, forms) and the readers other clients use.
using System.Runtime.CompilerServices;
using Vampirizm.Core;

namespace Vampirizm.Networking
{
    public static class VampireNetwork
    {
        public const string VampireKey = "com.igentuman.vampirizm.vampire";
        public const string BloodKey = "com.igentuman.vampirizm.blood";
        public const string LevelKey = "com.igentuman.vampirizm.level";
        public const string BatFormKey = "com.igentuman.vampirizm.batform";
        public const string BloodRageKey = "com.igentuman.vampirizm.bloodrage";
        public const string InvisibleKey = "com.igentuman.vampirizm.invisible";
        internal const string EssenceKeyPrefix = "com.igentuman.vampirizm.essence.";
        internal const string BonusKeyPrefix = "com.igentuman.vampirizm.bonus.";

        // Writes the state on the player's ZDO; only the owner of the view writes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Publish(ZNetView view, VampireState state, float level)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || state == null) return;
            ZDO zdo = view.GetZDO();
            zdo.Set(VampireKey, state.IsVampire);
            zdo.Set(BloodKey, state.Blood);
            zdo.Set(LevelKey, level);
            int[] counts = state.Essences._counts;
            for (int i = 0; i < counts.Length; i++) zdo.Set(EssenceKeyPrefix + i, counts[i]);
            foreach (string stat in SacrificeBonusRules.Stats)
                zdo.Set(BonusKeyPrefix + stat, state.IsVampire ? SacrificeBonusRules.Sum(state.Sacrifices, stat) : 0f);
        }

        public static int EssenceCount(ZDO zdo, BloodEssenceKind kind)
        {
            return zdo == null ? 0 : zdo.GetInt(EssenceKeyPrefix + (int)kind, 0);
        }

        public static int EssenceCount(Player player, BloodEssenceKind kind)
        {
            ZNetView view = player != null ? player.m_nview : null;
            return EssenceCount(view != null && view.IsValid() ? view.GetZDO() : null, kind);
        }

        // The sacrifice bonus a player's client published for a stat.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Bonus(ZDO zdo, string stat)
        {
            return zdo == null || string.IsNullOrEmpty(stat) ? 0f : zdo.GetFloat(BonusKeyPrefix + stat, 0f);
        }

        internal static void SetFlag(ZNetView view, string key, bool value)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            view.GetZDO().Set(key, value);
        }
    }
}
