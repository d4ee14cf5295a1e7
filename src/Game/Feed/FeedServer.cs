/*
 * Runs the host side of the bite by answering the client's start, hold, stop and embrace RPCs and
 * keeping an in-memory session for each vampire that is biting. Each step re-validates the
 * victim's ZDO. A release before the hold threshold takes one sip, and a hold past the threshold
 * turns into a timed drain. Health is never written here: it is ordered from the victim's owner
 * peer through VG_FeedApply, and the order is remembered so the next drain tick can weigh it
 * against what the owner reports. Blood goes to the vampire and through SireShare37, and every
 * feed is sealed, raised on FeedHooks and logged. Install should run before biting starts, and
 * Tick must be called periodically to drop silent sessions, stale pacing entries and lapsed
 * intents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Settlements.Part43b4;
using ZaltaVel.Game.Vcb51;
using ZaltaVel.Game.Vcb52;
using ZaltaVel.Game.Gear;
using ZaltaVel.Game.Downed;
using Vampirizm.Networking;

namespace ZaltaVel.Game.Feed
{
    /// <summary>The host side of the bite: the server validates, applies the order to the victim's
    /// owner, credits the vampire's blood and tells the logger.</summary>
    internal static class FeedServer
    {
        /// <summary>
        /// Until this runs, both keys stay null and Validate skips the Blood Rage and Bat Form
        /// conditions.
        /// </summary>
        internal static void Install()
        {
            _bloodRageKey = ReadKey("BloodRageKey"); // Vampirizm's sign of Blood Rage
            _batFormKey = ReadKey("BatFormKey");     // and of Bat Form — neither form bites anyone
        }

        // Vampirizm's sign keys, read from the public constants when present; a key that cannot be
        // read skips that check.
        private static string _bloodRageKey;
        private static string _batFormKey;

        /// <summary>
        /// Reads a static field of VampireNetwork by reflection. A missing field gives null through
        /// the ?. and a non-string value gives null through the as. Only a thrown exception is
        /// logged, and it also yields null.
        /// </summary>
        private static string ReadKey(string field)
        {
            try { return AccessTools.Field(typeof(VampireNetwork), field)?.GetValue(null) as string; }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("VampireNetwork." + field + " unreadable; that server check is skipped: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// One bite in progress. All times are Now seconds. VictimPlayerId 0 marks a non-player
        /// victim.
        /// </summary>
        private sealed class Session
        {
            public long VampireId, VampireUid;
            public string VampireName;
            public ZDOID VictimZdo;
            public long VictimPlayerId;
            public bool Villager;     // the victim is an NPC, not a player
            public bool Settler;      // a settlement person
            public bool Townsfolk;    // one of the townsfolk (the bite is reported on)
            /// <summary>
            /// StartedAt measures how long the button has been pressed, LastHoldAt is checked by
            /// Tick through HoldLost, and LastTickAt paces drain ticks.
            /// </summary>
            public double StartedAt, LastHoldAt, LastTickAt;
            public bool Draining, Fainted;
            public bool HasOrder;     // have we already ordered a health level from the victim's owner
            /// <summary>
            /// OrderedHealth and OrderedAt are handed to BiteRules.TrustedHealth on the next drain
            /// tick.
            /// </summary>
            public float OrderedHealth;
            public double OrderedAt;
        }

        /// <summary>
        /// Holds at most one session per vampire, because OnBiteStart removes any older one first.
        /// Lookups match sender uid and victim ZDOID.
        /// </summary>
        private static readonly List<Session> Sessions = new List<Session>();

        // pair -> last time a sip was taken, to pace the bite
        private static readonly Dictionary<string, double> PairLast = new Dictionary<string, double>();

        // The deliberate embrace: a request first, recorded as an intent for the later bite.
        private static readonly EmbraceIntents Intents = new EmbraceIntents();

        /// <summary>
        /// Unity's unscaled real time, so pacing does not follow Time.timeScale.
        /// </summary>
        private static double Now => Time.realtimeSinceStartup;

        /// <summary>
        /// Player victims are keyed by player id and others by ZDOID text. For example, vampire 12
        /// biting player 34 gives "12:34".
        /// </summary>
        private static string PairKey(Session s)
        {
            return s.VampireId.ToString(CultureInfo.InvariantCulture) + ":" +
                   (s.VictimPlayerId != 0 ? s.VictimPlayerId.ToString(CultureInfo.InvariantCulture) : s.VictimZdo.ToString());
        }

        // ---------------------------------------------------------------- RPC handlers

        internal static void OnBiteStart(long sender, ZPackage pkg)
        {
            // Fields are read in the order the client writes them; the second bool (armed) is read
            // only to advance the package and is discarded.
            var victim = pkg.ReadZDOID();
            var crouch = pkg.ReadBool(); pkg.ReadBool(); // crouch + armed
            var sireEntry = VgServer.OnlineForModules().FirstOrDefault(x => x.Uid == sender);
            if (sireEntry == null || sireEntry.Zdo == null) return;

            // A new start replaces whatever this vampire was biting before, without any message
            // for the old bite.
            foreach (var old in Sessions.Where(s => s.VampireId == sireEntry.PlayerId).ToList()) Sessions.Remove(old);

            Session s = new Session
            {
                VampireId = sireEntry.PlayerId, VampireUid = sender, VampireName = sireEntry.Name ?? "",
                VictimZdo = victim, StartedAt = Now, LastHoldAt = Now, LastTickAt = Now,
            };
            ZDO tz;
            // The crouch flag serves as villagerFlag, so a non-player victim is only accepted when
            // the vampire is crouched. s.Fainted is still false here, so faint is read live from
            // the ZDO.
            FeedCheck refusal = Validate(s, sireEntry, crouch, out tz);
            if (refusal != FeedCheck.Ok) { Refuse(sender, refusal); return; }
            // Classification happens only after validation, so tz is non-null. Settler and
            // Townsfolk are exclusive, and both require a non-player victim.
            s.VictimPlayerId = tz.GetLong(ZDOVars.s_playerID, 0);
            s.Villager = s.VictimPlayerId == 0;
            s.Settler = s.Villager && Settlers43b4.IsPersonZdo(tz);
            s.Townsfolk = s.Villager && !s.Settler && Vcb51Game.IsTownsfolkZdo(tz);
            // Stored so later validations of this session pass it as knownFainted instead of
            // re-reading it.
            s.Fainted = FeedFaint.IsFainted(tz);
            Sessions.Add(s);
        }

        /// <summary>The embrace request: validated as an embrace, refused for the bottom generation,
        /// and otherwise recorded as an intent and answered to the sire.</summary>
        internal static void OnEmbraceBite(long sender, ZPackage pkg)
        {
            // Every outcome, including refusal, is answered with VG_EmbraceBiteReply carrying a
            // success bool and a message token.
            var victim = pkg.ReadZDOID();
            var sireEntry = VgServer.OnlineForModules().FirstOrDefault(x => x.Uid == sender);
            if (sireEntry == null || sireEntry.Zdo == null) { VgNet.ToPeer(sender, "VG_EmbraceBiteReply", VgNet.Pkg(false, "$vg_msg_bite_notnow")); return; }

            ZDO tz;
            // With embrace true, the non-player branch in Validate is closed, so only players can
            // be embrace targets.
            FeedCheck refusal = Validate(sireEntry, victim, false, false, true, out tz);
            if (refusal != FeedCheck.Ok) { VgNet.ToPeer(sender, "VG_EmbraceBiteReply", VgNet.Pkg(false, RefusalText(refusal))); return; }
            long vpid = tz.GetLong(ZDOVars.s_playerID, 0);

            // Generation gate: the bottom generation cannot embrace.
            var rec = VgServer.RegisterForModules?.Get(sireEntry.PlayerId);
            // When the register is absent or has no record for the sire, or the record is not a
            // vampire, the generation gate is skipped.
            if (rec != null && rec.IsVampire && !GenerationRules.CanEmbrace(rec.Generation))
            {
                VgNet.ToPeer(sender, "VG_EmbraceBiteReply", VgNet.Pkg(false, "$vg_msg_embrace_bottom_generation"));
                Plugin.Log.LogInfo($"Embrace request refused: {sireEntry.Name} is of the bottom generation {rec.Generation}.");
                return;
            }
            // Keyed by sire and victim player ids. TakeEmbraceIntent consumes the intent later,
            // and Tick expires unused ones.
            Intents.Record(sireEntry.PlayerId, vpid, Now);
            VgNet.ToPeer(sender, "VG_EmbraceBiteReply", VgNet.Pkg(true, ""));
            Plugin.Log.LogInfo($"Embrace request: {sireEntry.Name} (crouched) on {VictimName(tz)}; intent recorded for {60f:0} s.");
        }

        /// <summary>Takes the recorded embrace intent of this sire for this victim, if any.</summary>
        internal static bool TakeEmbraceIntent(long sireId, long victimId, double now) { return Intents.Take(sireId, victimId, now); }

        /// <summary>
        /// LastHoldAt is refreshed before validation, so even a hold that ends the bite counts as
        /// heard.
        /// </summary>
        internal static void OnBiteHold(long sender, ZPackage pkg)
        {
            var victim = pkg.ReadZDOID();
            var s = Sessions.FirstOrDefault(x => x.VampireUid == sender && x.VictimZdo == victim);
            if (s == null) return;
            s.LastHoldAt = Now;
            var sireEntry = VgServer.OnlineForModules().FirstOrDefault(x => x.Uid == sender);
            ZDO tz;
            // s.Villager is passed as the flag, so a non-player session keeps being accepted as a
            // non-player target.
            FeedCheck refusal = Validate(s, sireEntry, s.Villager, out tz);
            if (refusal != FeedCheck.Ok) { End(s, refusal); return; }

            if (!s.Draining)
            {
                // Frenzy changes how long the button must be held before the bite becomes a drain.
                bool frenzied = sireEntry?.Zdo != null && sireEntry.Zdo.GetLong("vg_frenzy_until", 0) > VgState.NowTicks();
                // Compares the time since the start with the hold length, which Frenzy28 may
                // change while frenzied. Until the press classifies as Drain, each hold just
                // returns.
                var press = BiteRules.Press((float)(Now - s.StartedAt),
                    Frenzy28.BiteHoldSeconds(frenzied, VgConfig15C.HoldSeconds.Value));
                if (press != PressKind.Drain) return;
                double last;
                // The cooldown is only checked when this pair has a recorded time. A refused drain
                // drops the session without End, so the vampire sees "too soon" rather than
                // "broken".
                if (PairLast.TryGetValue(PairKey(s), out last) && !BiteRules.SipAllowed(true, last, Now, VgConfig15C.SipCooldownSeconds.Value))
                { Sessions.Remove(s); VgNet.ToPeer(s.VampireUid, "VG_Message", VgNet.Pkg("$vg_msg_feed_toosoon")); return; }
                StartDrain(s, sireEntry, tz);
                return;
            }

            // Ticks are driven by incoming holds. A hold earlier than 90% of the tick is ignored,
            // and a long gap is capped at two ticks. With a 1 s tick, a hold after 0.85 s does
            // nothing, and one after 3.4 s drains as 2 s.
            float dt = (float)(Now - s.LastTickAt);
            float tick = VgConfig15C.DrainTickSeconds.Value;
            if (dt < tick * 0.9f) return; // not due yet; no RPC spam
            DrainTick(s, sireEntry, tz, Mathf.Min(dt, tick * 2f));
        }

        /// <summary>
        /// Releasing before the drain started is what produces a sip. Releasing during a drain only
        /// removes the session.
        /// </summary>
        internal static void OnBiteStop(long sender, ZPackage pkg)
        {
            var victim = pkg.ReadZDOID();
            var s = Sessions.FirstOrDefault(x => x.VampireUid == sender && x.VictimZdo == victim);
            if (s == null) return;
            Sessions.Remove(s);
            if (s.Draining) return; // the drain ended when the victim dropped or on the next hold
            var sireEntry = VgServer.OnlineForModules().FirstOrDefault(x => x.Uid == sender);
            ZDO tz;
            FeedCheck refusal = Validate(s, sireEntry, s.Villager, out tz);
            if (refusal != FeedCheck.Ok) { Refuse(sender, refusal); return; }
            Sip(s, sireEntry, tz);
        }

        /// <summary>
        /// Drops sessions whose holds stopped arriving, using the drain tick length as the window
        /// for HoldLost.
        /// </summary>
        internal static void Tick() // from the plugin's own timer, server only
        {
            double now = Now;
            foreach (Session s in Sessions.ToList())
            {
                // a held bite must keep its button; silence means the client lost it
                if (BiteRules.HoldLost(s.LastHoldAt, now, VgConfig15C.DrainTickSeconds.Value)) Sessions.Remove(s);
            }
            // Pacing entries older than 600 s are removed so the dictionary stays bounded. A pair
            // with no entry goes to SipAllowed as having no previous sip.
            if (PairLast.Count > 0) foreach (string k in PairLast.Where(kv => now - kv.Value > 600).Select(kv => kv.Key).ToList()) PairLast.Remove(k);
            if (Intents.Count > 0) Intents.Expire(now); // unspent intents lapse
        }

        // ---------------------------------------------------------------- validation

        private static FeedCheck Validate(Session s, VgServer.ModuleOnline o, bool villagerFlag, out ZDO tz)
            => Validate(o, s.VictimZdo, villagerFlag, s.Fainted, false, out tz);

        /// <summary>
        /// tz is cleared first, so every return leaves it defined. A missing, ZDO-less or
        /// non-vampire sire is refused immediately. Helplessness is not returned here but handed to
        /// BiteRules, which decides.
        /// </summary>
        private static FeedCheck Validate(VgServer.ModuleOnline o, ZDOID victim, bool villagerFlag, bool knownFainted, bool embrace,
            out ZDO tz)
        {
            tz = null;
            if (o == null || o.Zdo == null || !VgServer.IsVampirePeer(o.Uid)) return FeedCheck.VampireNotVampire;
            bool sireHelpless = VgState.IsTorpid(o.Zdo) || VgState.IsStaked(o.Zdo) || VgState.InMist(o.Zdo)
                || DownedModule.IsDowned(o.Zdo) || VgServer.ServerHelpless(o.PlayerId)
                // Blood Rage's sign
                || (_bloodRageKey != null && o.Zdo.GetBool(_bloodRageKey, false))
                // Bat Form's sign: while flying, no one is bitten
                || (_batFormKey != null && o.Zdo.GetBool(_batFormKey, false));

            // With no ZDOID, no ZDOMan or an unloaded ZDO, the victim is not found and every later
            // flag stays false.
            tz = victim.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(victim);
            bool found = tz != null;
            long vpid = found ? tz.GetLong(ZDOVars.s_playerID, 0) : 0;
            // A player victim always qualifies. A non-player qualifies only for a normal bite when
            // the caller's flag is set and IsVillagerZdo accepts it. Anything else is treated as
            // not found.
            bool villager = found && (vpid != 0 || (!embrace && villagerFlag && IsVillagerZdo(tz)));
            if (found && !villager) found = false;
            // The embrace only addresses a victim in a plain state.
            if (embrace && found && !sireHelpless && !PlainState(tz)) return FeedCheck.NoTarget;
            bool vampire = found && vpid != 0 && VgState.IsVampire(tz);
            bool fainted = found && (knownFainted || FeedFaint.IsFainted(tz));
            bool same = found && vpid == o.PlayerId;
            // Health falls back to max health and then prefab health, so a ZDO without a health
            // key is not counted as dead.
            bool dead = found && (tz.GetBool(ZDOVars.s_dead, false) || ZdoHealth(tz) <= 0);
            // vpid == 0 tells ArmedForBite that the victim is not a player.
            bool armed = found && BiteRules.ArmedForBite(VictimArmed(tz), vpid == 0);
            float dist = found ? Vector3.Distance(o.Zdo.GetPosition(), tz.GetPosition()) : 0;
            bool owned = found && tz.GetOwner() != 0;

            // The embrace variant also takes the sire's replicated crouch state, which the plain
            // bite does not consider.
            FeedCheck check = embrace
                ? BiteRules.CanEmbraceBite(true, sireHelpless, found, same, vampire, dead, armed, fainted, dist, VgConfig15C.ReachMeters.Value, 0.35f, owned, FeedCrouch.Replicated(o.Zdo))
                : BiteRules.CanBite(true, sireHelpless, found, same, vampire, dead, armed, fainted, dist, VgConfig15C.ReachMeters.Value, 0.35f, owned);
            // A player who is not in a plain state is not a target for the bite.
            if (!embrace && check == FeedCheck.Ok && vpid != 0 && !PlainState(tz)) return FeedCheck.NoTarget;
            return check;
        }

        /// <summary>Neither torpid, staked, in mist nor downed, and not in the middle of an embrace choice.</summary>
        private static bool PlainState(ZDO zdo)
        {
            // Any of the four helpless states makes a ZDO not plain.
            if (VgState.IsTorpid(zdo) || VgState.IsStaked(zdo) || VgState.InMist(zdo) || DownedModule.IsDowned(zdo)) return false;
            // The embrace choice window is stored in ticks. A missing key reads 0, which counts as
            // already over.
            return zdo.GetLong("vg_embrace_choice_until", 0) <= VgState.NowTicks();
        }

        /// <summary>Is this one of the village's people? The check runs on the live character where
        /// available and falls back to the prefab.</summary>
        private static bool IsVillagerZdo(ZDO zdo)
        {
            // Players are never villagers here, and without a scene nothing can be checked.
            if (zdo == null || zdo.GetLong(ZDOVars.s_playerID, 0) != 0 || ZNetScene.instance == null) return false;
            if (Vcb51Game.IsTownsfolkZdo(zdo)) return true; // the townsfolk always count
            try
            {
                // The live character is only found where this peer has the object instantiated.
                // Otherwise the prefab's Character decides.
                var view = ZNetScene.instance.FindInstance(zdo);
                var character = view != null ? view.GetComponent<Character>() : null;
                if (character != null) return FeedHooks.IsVillagerSafe(character);
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var prefabChar = prefab != null ? prefab.GetComponent<Character>() : null;
                return prefabChar != null && FeedHooks.IsVillagerSafe(prefabChar);
            }
            catch (Exception ex) { Plugin.Log.LogDebug("villager check failed: " + ex.Message); return false; }
        }

        /// <summary>Is the intended victim holding a weapon? Item names are hashes over the wire; the
        /// ObjectDB resolves the hash to its item type.</summary>
        internal static bool VictimArmed(ZDO zdo)
        {
            // Each hand's item hash is resolved to an item type before BiteRules judges whether it
            // is a weapon.
            return BiteRules.WeaponInHand(HandType(zdo.GetInt(ZDOVars.s_rightItem, 0)), HandType(zdo.GetInt(ZDOVars.s_leftItem, 0)));
        }

        private static int? HandType(int hash)
        {
            // A zero hash means an empty hand and becomes null.
            if (hash == 0) return null;
            try
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // An item whose prefab or shared data cannot be resolved gets the same 16 as the
                // exception path.
                return (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) ? 16 : (int)drop.m_itemData.m_shared.m_itemType;
            }
            catch { return 16; } // unreadable means unarmed
        }

        private static float ZdoHealth(ZDO zdo)
        {
            // The health lookup chains health key, then max-health key, then prefab health, then
            // 25. For example, a non-player ZDO with neither key and a prefab health of 50 reads
            // 50.
            return zdo != null ? zdo.GetFloat(ZDOVars.s_health, ZdoMaxHealth(zdo)) : 0;
        }

        private static float ZdoMaxHealth(ZDO zdo)
        {
            return zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, PrefabHealth(zdo)) : 0;
        }

        private static float PrefabHealth(ZDO zdo)
        {
            try
            {
                // Players, or any ZDO when no scene exists, fall back to 25.
                if (zdo.GetLong(ZDOVars.s_playerID, 0) != 0 || ZNetScene.instance == null) return 25; // a player
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var ch = prefab != null ? prefab.GetComponent<Character>() : null;
                return ch != null && ch.m_health > 0 ? ch.m_health : 25;
            }
            catch { return 25; }
        }

        // ---------------------------------------------------------------- the feed itself

        private static void Refuse(long uid, FeedCheck check)
        {
            VgNet.ToPeer(uid, "VG_Message", VgNet.Pkg(RefusalText(check)));
        }

        /// <summary>
        /// Maps a check to a localisation token. Missing, same-player, vampire and dead victims all
        /// share the "gone" message, and unlisted checks get "not now".
        /// </summary>
        private static string RefusalText(FeedCheck check)
        {
            switch (check)
            {
                case FeedCheck.TargetArmed: return "$vg_msg_bite_armed";
                case FeedCheck.OutOfReach: return "$vg_msg_bite_toofar";
                case FeedCheck.NoTarget:
                case FeedCheck.SamePlayer:
                case FeedCheck.TargetVampire:
                case FeedCheck.TargetDead: return "$vg_msg_bite_gone";
                case FeedCheck.TargetUnowned: return "$vg_msg_bite_unowned";
                case FeedCheck.NotCrouching: return "$vg_msg_bite_crouch";
                default: return "$vg_msg_bite_notnow";
            }
        }

        /// <summary>
        /// Only a session that was draining tells the vampire the bite broke, but every ending is
        /// logged with its reason.
        /// </summary>
        private static void End(Session s, FeedCheck why)
        {
            Sessions.Remove(s);
            if (s.Draining) VgNet.ToPeer(s.VampireUid, "VG_Message", VgNet.Pkg("$vg_msg_bite_broken"));
            Plugin.Log.LogInfo($"Feed: {s.VampireName}'s bite ended ({why}).");
        }

        /// <summary>
        /// The cooldown is checked and the new time recorded before anything is applied, so a sip
        /// that fails later still consumes the pace.
        /// </summary>
        private static void Sip(Session s, VgServer.ModuleOnline o, ZDO tz)
        {
            string pair = PairKey(s);
            double last;
            if (!BiteRules.SipAllowed(PairLast.TryGetValue(pair, out last), last, Now, VgConfig15C.SipCooldownSeconds.Value))
            { VgNet.ToPeer(s.VampireUid, "VG_Message", VgNet.Pkg("$vg_msg_feed_toosoon")); return; }
            PairLast[pair] = Now;

            float oldHealth = ZdoHealth(tz);
            // The victim's gear reduces both the health taken and the blood gained.
            float drainR = GearServer.DrainReduction(tz);
            float newHealth = BiteRules.SipResult(oldHealth, ZdoMaxHealth(tz), GearRules.DrainAmount(VgConfig15C.SipHealth.Value, drainR));
            // The sip is ordered with announce true and neither faint nor kill; the owner peer
            // applies it.
            Order(s, tz, newHealth, false, false, true);
            // A settler's sip is measured by the settlement.
            float sip = s.Settler ? VgServer.SipBlood43c1(tz, s.VampireId, VgConfig15C.SipBlood.Value) : VgConfig15C.SipBlood.Value;
            VgNet.ToPeer(s.VampireUid, "VG_FeedBlood", VgNet.Pkg(GearRules.DrainAmount(sip, drainR), VictimName(tz, display: true), true));
            VgServer.SireShare37(s.VampireUid, GearRules.DrainAmount(sip, drainR));
            AfterFeed(s, o, tz, false, "feed_sip", string.Format("health {0:0}->{1:0}", oldHealth, newHealth));
        }

        /// <summary>
        /// Recording the pair time here means a later bite on the same victim is paced from the
        /// drain's start. The first tick runs at once with a full tick length.
        /// </summary>
        private static void StartDrain(Session s, VgServer.ModuleOnline o, ZDO tz)
        {
            s.Draining = true;
            s.LastTickAt = Now;
            PairLast[PairKey(s)] = Now;
            AfterFeed(s, o, tz, true, "feed_drain", "start");
            DrainTick(s, o, tz, VgConfig15C.DrainTickSeconds.Value, first: true);
        }

        /// <summary>
        /// LastTickAt is set first, so the pacing in OnBiteHold counts from this tick even when it
        /// kills.
        /// </summary>
        private static void DrainTick(Session s, VgServer.ModuleOnline o, ZDO tz, float dt, bool first = false)
        {
            s.LastTickAt = Now;
            // TrustedHealth chooses between the owner-reported health and the last ordered health,
            // using how long ago the order was made.
            float current = BiteRules.TrustedHealth(ZdoHealth(tz), s.HasOrder, s.OrderedHealth, s.OrderedAt, Now);
            // The per-second drain reduced by the victim's gear.
            float dr = GearServer.DrainReduction(tz);
            var step = BiteRules.DrainStep(current, ZdoMaxHealth(tz),
                GearRules.DrainAmount(VgConfig15C.DrainPerSecond.Value, dr), dt,
                VgConfig15C.FaintThreshold.Value, s.Fainted);

            // On a kill, the session is removed before the kill order, and the order carries
            // health 0 with the kill flag. A failing hook cannot stop the logging.
            if (step.Dies)
            {
                Sessions.Remove(s);
                Order(s, tz, 0f, false, true, false);
                try { FeedHooks.RaiseVictimKilled(Event(s, o, tz, true)); }
                catch (Exception ex) { Plugin.Log.LogWarning("FeedHooks kill: " + ex.Message); }
                Plugin.Log.LogInfo("Feed: " + s.VampireName + " drained " + VictimName(tz) + " to death.");
                VgServer.LogForModules(Line("feed_kill", s, tz, ""));
                return;
            }
            // Fainted stays set for the rest of the session and is passed to DrainStep on every
            // later tick.
            if (step.Faints) s.Fainted = true;
            Order(s, tz, step.NewHealth, step.Faints, false, first);
            // Blood for this tick comes from the per-second rate and dt, reduced by gear. The same
            // amount goes to the vampire and to SireShare37.
            VgNet.ToPeer(s.VampireUid, "VG_FeedBlood", VgNet.Pkg(GearRules.DrainAmount(BiteRules.DrainBlood(VgConfig15C.DrainBloodPerSecond.Value, dt), dr), VictimName(tz, display: true), first));
            VgServer.SireShare37(s.VampireUid, GearRules.DrainAmount(BiteRules.DrainBlood(VgConfig15C.DrainBloodPerSecond.Value, dt), dr));
            if (step.Faints)
            {
                Plugin.Log.LogInfo("Feed: " + VictimName(tz) + " fainted (" + s.VampireName + "'s drain).");
                VgServer.LogForModules(Line("feed_faint", s, tz, string.Format("health {0:0}", step.NewHealth)));
            }
        }

        /// <summary>Order a health level from the victim's owner and remember it, so the next tick
        /// can tell the ordered health apart from what the owner reports.</summary>
        private static void Order(Session s, ZDO tz, float newHealth, bool faint, bool kill, bool announce)
        {
            // The order is remembered even when nobody owns the victim, so TrustedHealth still
            // sees it on the next tick.
            s.HasOrder = true;
            s.OrderedHealth = newHealth;
            s.OrderedAt = Now;
            long owner = tz.GetOwner();
            if (owner == 0) return; // unowned: nobody to apply it
            // If the sire has gone offline, the apply message carries ZDOID.None.
            ZDO sireZ = VgServer.OnlineForModules().FirstOrDefault(x => x.Uid == s.VampireUid)?.Zdo;
            VgNet.ToPeer(owner, "VG_FeedApply", VgNet.Pkg(s.VictimZdo, newHealth, faint, kill,
                sireZ != null ? sireZ.m_uid : ZDOID.None, s.VampireName, announce));
        }

        /// <summary>
        /// The seal and the hook each sit in their own try, so a failure in one cannot stop the
        /// other, the townsfolk report or the log lines.
        /// </summary>
        private static void AfterFeed(Session s, VgServer.ModuleOnline o, ZDO tz, bool fullDrain, string what, string detail)
        {
            try { VgServer.SealForModules(s.VampireId, BiteRules.SourceFor(s.Villager)); }
            catch (Exception ex) { Plugin.Log.LogWarning("Feed seal failed: " + ex.Message); }
            try { FeedHooks.RaiseFeed(Event(s, o, tz, fullDrain)); }
            catch (Exception ex) { Plugin.Log.LogWarning("FeedHooks feed: " + ex.Message); }
            if (s.Townsfolk) Vcb52Game.OnTownsfolkBite(s.VampireId, s.VampireUid, s.VampireName, tz);
            Plugin.Log.LogInfo("Feed: " + s.VampireName + " " + (fullDrain ? "drains" : "sips") + " " + VictimName(tz) + " (" + (s.Villager ? "villager" : "player") + ").");
            VgServer.LogForModules(Line(what, s, tz, detail));
        }

        /// <summary>
        /// Missing ZDOs give ZDOID.None and zero positions instead of throwing.
        /// </summary>
        private static FeedEvent Event(Session s, VgServer.ModuleOnline o, ZDO tz, bool fullDrain)
        {
            return new FeedEvent
            {
                VampirePlayerId = s.VampireId,
                VampireZdo = o?.Zdo?.m_uid ?? ZDOID.None,
                VampirePosition = o?.Zdo?.GetPosition() ?? Vector3.zero,
                VictimKind = s.Villager ? (s.Settler ? FeedVictimKind.Settler : s.Townsfolk ? FeedVictimKind.Townsfolk : FeedVictimKind.Villager) : FeedVictimKind.Player,
                VictimZdo = s.VictimZdo,
                VictimPlayerId = s.VictimPlayerId,
                VictimPosition = tz?.GetPosition() ?? Vector3.zero,
                FullDrain = fullDrain,
            };
        }

        /// <summary>
        /// Tries the player name, then the prefab name, then a fixed word. With display set, the
        /// fallback is a localisation token instead.
        /// </summary>
        private static string VictimName(ZDO tz, bool display = false)
        {
            if (tz == null) return "?";
            string n = tz.GetString(ZDOVars.s_playerName, "");
            if (!string.IsNullOrEmpty(n)) return n;
            try { var p = ZNetScene.instance?.GetPrefab(tz.GetPrefab()); if (p != null) return p.name; }
            catch { } // the prefab name is flavour; the action is recorded either way
            return display ? "$vg_name_feed_villager" : "villager"; // the log's own word; the screen gets the localised token
        }

        private static string Line(string what, Session s, ZDO tz, string detail)
        {
            // Builds one tab-separated record in invariant culture with a UTC timestamp. The
            // victim is identified by player id, or by ZDOID for non-players.
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tvampire={2}({3})\tvictim={4}({5})\t{6}",
                DateTime.UtcNow, what, s.VampireName, s.VampireId, VictimName(tz), s.VictimPlayerId != 0 ? s.VictimPlayerId.ToString(CultureInfo.InvariantCulture) : s.VictimZdo.ToString(), detail ?? "");
        }

        /// <summary>
        /// Clears sessions, pacing and intents; the sign keys read by Install are kept.
        /// </summary>
        internal static void Reset() { Sessions.Clear(); PairLast.Clear(); Intents.Clear(); }
    }
}
