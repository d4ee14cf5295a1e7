namespace ZaltaVel.Logic
{
    // Torpor: a hit the game would count as a kill — health after incoming damage at or
    // below zero, by a player who is a vampire, on a vampire other than the attacker —
    // enters torpor instead.
    public static class TorporRules
    {
        public static bool ShouldEnterTorpor(bool victimIsVampire, bool attackerIsPlayer,
            bool attackerIsVampire, bool sameCharacter, float health, float incomingDamage)
        {
            // Self-hits, non-player attackers and non-vampire victims or attackers never cause
            // torpor.
            if (!victimIsVampire || !attackerIsPlayer || !attackerIsVampire || sameCharacter) return false;
            // A hit that leaves exactly zero health counts: 20 health taking 20 damage enters
            // torpor.
            return health - incomingDamage <= 0.0f;
        }

        // Server stores a session end as absolute ticks; 0 means none.
        public static bool IsTorpid(long untilTicks, long nowTicks)
        {
            // Strict less-than, so torpor has ended at exactly untilTicks.
            return untilTicks > 0L && nowTicks < untilTicks;
        }
    }

    // Sire: a vampire's fledglings — link check, blood share, nearby boost and the call.
    public static class Sire37
    {
        public const string RpcFledglings = "VG_Fledglings";
        public const string RpcSireState = "VG_SireState";
        public const string RpcCall = "VG_CallFledgling";
        public const string RpcShare = "VG_SireShare";

        public const float DefaultShare = 0.1f;
        public const float DefaultNear = 30f;
        public const float DefaultBoost = 1.1f;
        public const float DefaultArrive = 10f;
        public const float DefaultCallSeconds = 600f;

        // A fledgling counts only while its stored sire matches the sire under the same life.
        // A zero life id on the fledgling side matches any life under the same sire id.
        public static bool Linked(bool fledglingIsVampire, long fledglingSireId, long fledglingSireLifeId,
            bool sireIsVampire, long sirePlayerId, long sireLifeId)
        {
            // A fledgling sire id of 0 never links, even to a sire whose player id is 0.
            return fledglingIsVampire && sireIsVampire && fledglingSireId != 0 &&
                fledglingSireId == sirePlayerId && (fledglingSireLifeId == 0 || fledglingSireLifeId == sireLifeId);
        }

        public static bool CallGoesOn(double now, double callUntil, float distance, float arrive)
        {
            // The call ends on arrival within the arrive distance or when its time runs out,
            // whichever comes first.
            return now < callUntil && distance > arrive;
        }

        // The share of the blood, with the share clamped to [0, 1].
        public static float Share(float blood, float share)
        {
            // NaN, zero or negative blood gives 0. Blood 50 at the 0.1 default share gives 5.
            if (float.IsNaN(blood) || blood <= 0f) return 0f;
            return blood * System.Math.Max(0f, System.Math.Min(1f, share));
        }

        public static bool Near(float distance, float near)
        {
            return !float.IsNaN(distance) && distance <= near;
        }

        public static float Boost(bool near, float boost)
        {
            // A boost below 1 becomes 1, so being near never lowers the value.
            return near ? System.Math.Max(1f, boost) : 1f;
        }

        // Whom the call list may show: everyone while nothing is typed, else case-insensitive
        // prefixes.
        public static bool NameMatches(string typed, string name)
        {
            // Only the typed text is trimmed; the name is matched as stored.
            return string.IsNullOrWhiteSpace(typed) ||
                (!string.IsNullOrEmpty(name) && name.StartsWith(typed.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
