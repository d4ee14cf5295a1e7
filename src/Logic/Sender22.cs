using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    // Server-side trust decisions for client messages and RPCs, kept free of Unity/game types:
    // sender attribution, admin callers, and plausibility checks of client reports.
    public static class Sender22
    {
        public static SenderScope ParseScope(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Equals("All", StringComparison.OrdinalIgnoreCase)) return SenderScope.All;
            if (t.Equals("Off", StringComparison.OrdinalIgnoreCase)) return SenderScope.Off;
            return SenderScope.Mod;          // default + unknown words (typo-proof)
        }

        public static bool InScope(SenderScope scope, bool ourMethod)
        {
            // Off is never in scope; Mod covers only the mod's own methods.
            return scope == SenderScope.All || (scope == SenderScope.Mod && ourMethod);
        }

        // The receiver-side check: transport probe and claimed PlayerId from the payload.
        public static SenderVerdict CheckRouted(SenderScope scope, bool ourMethod, long transportUid, long claimedSender)
        {
            if (!InScope(scope, ourMethod)) return SenderVerdict.Accept;        // gate off / not ours
            // A transport uid of 0 is always spoofed, even when the claimed sender is also 0.
            if (transportUid == 0L || claimedSender != transportUid) return SenderVerdict.Spoofed;
            return SenderVerdict.Accept;
        }

        // Who may use the console. On this machine: a verified sender on a dedicated host,
        // otherwise anyone outside single player or with devcommands; remote senders only
        // when on the admin list.
        public static bool IsAdminCaller(bool senderIsThisMachine, bool dedicated, bool senderVerified,
            bool singlePlayer, bool devcommands, bool onAdminList)
        {
            // On a dedicated host only a verified sender is admin. On a listen host anyone on this
            // machine is; in single player only with devcommands.
            if (senderIsThisMachine)
                return dedicated ? senderVerified : (!singlePlayer || devcommands);
            return onAdminList;
        }

        // A claimed conversion to Rune while Rune is disabled becomes Unknown; anything else
        // passes through unchanged.
        public static ConversionKind PlausibleConversion(ConversionKind claimed, bool runeEnabled)
        {
            return (claimed == ConversionKind.Rune && !runeEnabled) ? ConversionKind.Unknown : claimed;
        }

        // A revive report counts when the server approved it or Revive Allies is loaded.
        public static bool ReviveReportOk(bool serverApproved, bool reviveAlliesLoaded)
        {
            return serverApproved || reviveAlliesLoaded;
        }

        // A claimed drain reduction is clamped to the configured cap; when verifying without
        // Epic Loot it also needs the visible hunter helmet and is capped at its share.
        public static float PlausibleDrainReduction(float claimed, float cap, bool verify,
            bool epicLootLoaded, bool hunterHelmetVisible, float helmetShare)
        {
            // A NaN claim becomes 0 and the cap is clamped to [0, 1]. Claimed 0.8 with cap 0.5,
            // verifying without Epic Loot, helmet visible and share 0.2, gives 0.2.
            float c = Clamp01(cap), r = float.IsNaN(claimed) ? 0f : Math.Max(0f, Math.Min(claimed, c));
            if (!verify || epicLootLoaded) return r;
            if (!hunterHelmetVisible) return 0f;
            return Math.Min(r, Math.Max(0f, helmetShare));
        }

        // Mist wards may only be claimed while the hunter cape is visible (when verifying).
        public static bool PlausibleMistWard(bool claimed, bool verify, bool hunterCapeVisible)
        {
            return claimed && (!verify || hunterCapeVisible);
        }

        // The reported raider must exist, be a raid creature and belong to the sender's raid.
        public static bool RaidNpcReportOk(bool exists, bool raidPrefab, long npcRaidId, long raidId)
        {
            // A raid id of 0 never matches, even against an npc raid id of 0.
            return exists && raidPrefab && raidId != 0 && npcRaidId == raidId;
        }

        static float Clamp01(float v)
        {
            return float.IsNaN(v) ? 0f : Math.Max(0f, Math.Min(1f, v));
        }

        // Claims must be near the claimer, who must be online.
        public static bool NearOwnPosition(bool senderOnline, float distanceFromSender, float maxDistance)
        {
            // A NaN distance never passes.
            return senderOnline && !float.IsNaN(distanceFromSender) && distanceFromSender <= maxDistance;
        }
    }

    // Token bucket per key (a sender uid), refilled proportionally to elapsed time. The
    // `now` clock is caller-supplied.
    public sealed class SenderRateLimiter
    {
        public readonly int Capacity;
        public readonly double RefillSeconds;    // one token per this many seconds, up to Capacity
        private readonly Dictionary<string, Bucket> _buckets = new Dictionary<string, Bucket>();
        sealed class Bucket { public double Tokens, At; }

        public SenderRateLimiter(int capacity, double refillSeconds)
        {
            // Capacity is at least 1 and the refill time is always positive, so the division below
            // is defined.
            Capacity = Math.Max(1, capacity);
            RefillSeconds = refillSeconds > 0 ? refillSeconds : 1.0;
        }

        public int Count { get { return _buckets.Count; } }

        public bool Allow(string key, double now)
        {
            // A null key shares the bucket of "".
            key = key ?? "";
            Bucket b;
            if (!_buckets.TryGetValue(key, out b))
            {
                // Past 4096 keys all buckets are dropped, so every sender starts full again.
                if (_buckets.Count > 4096) _buckets.Clear();
                _buckets[key] = b = new Bucket { Tokens = Capacity, At = now };
            }
            double earned = (now - b.At) / RefillSeconds;
            // A clock that goes backwards earns nothing and leaves At unchanged. With capacity 5
            // and 2 s refill, an empty bucket holds 1.5 tokens after 3 s: one call passes and 0.5
            // remains.
            if (earned > 0) { b.Tokens = Math.Min(Capacity, b.Tokens + earned); b.At = now; }
            if (b.Tokens < 1.0) return false;
            b.Tokens -= 1.0;
            return true;
        }

        public void Clear() { _buckets.Clear(); }
    }

    // Revive attribution: the server records approvals, and consuming an approval is atomic
    // (one report approves exactly one revive, only for the reviver that reported it). The
    // window is checked at consumption because approval records never expire on their own.
    public sealed class ReviveApprovals
    {
        public const double WindowSeconds = 15.0;

        private readonly Dictionary<long, KeyValuePair<long, double>> _byDowned =
            new Dictionary<long, KeyValuePair<long, double>>();

        public int Count { get { return _byDowned.Count; } }

        public void Record(long downedPlayerId, long reviverUid, double now)
        {
            if (downedPlayerId == 0 || reviverUid == 0) return;
            // A newer approval for the same downed player replaces the older one.
            _byDowned[downedPlayerId] = new KeyValuePair<long, double>(reviverUid, now);
        }

        public bool Take(long downedPlayerId, long reviverUid, double now)
        {
            KeyValuePair<long, double> rec;
            if (!_byDowned.TryGetValue(downedPlayerId, out rec)) return false;
            if (rec.Key != reviverUid) return false;            // reporter mismatch: leave it for its real revive
            _byDowned.Remove(downedPlayerId);                   // consume regardless
            // Recorded at 100 s, a take at 114 s passes and one at 116 s fails, though the record
            // is consumed either way. Up to 1 s of clock skew into the future is tolerated.
            return now - rec.Value <= WindowSeconds && now >= rec.Value - 1.0; // record from the future: stale too
        }

        public void Clear() { _byDowned.Clear(); }
    }

    // Dedicated startup/command gates, pure for pinning. LairCheckDue decides whether the
    // one-shot lair check may run.
    public static class DedicatedRules
    {
        // Translation keys of the refusal messages.
        public const string RegisterNotReadyText = "$vg_cmd_server_not_ready";
        public const string NoCharacterText = "$vg_cmd_server_no_character";

        public static bool LairCheckDue(bool pending, bool zoneSystemReady, bool locationsGenerated)
        {
            return pending && zoneSystemReady && locationsGenerated;
        }

        // null = the command may run; otherwise the wording of the refusal.
        public static string CommandRefusal(bool registerReady, bool senderHasCharacter)
        {
            if (!registerReady) return RegisterNotReadyText;
            return senderHasCharacter ? null : NoCharacterText;
        }

        // The log's word for the running mode.
        public static string HostKind(bool dedicated, bool singlePlayer)
        {
            if (dedicated) return "dedicated server";
            return singlePlayer ? "single player" : "listen host";
        }
    }
}
