/*
 * Keeps the local player's vampire state on the client and runs the local side of torpor,
 * diablerie channelling, final death and bond map pins. Handlers taking (sender, ZPackage) read
 * their fields in a fixed order and then change static fields shared across the class. WriteState
 * copies those fields into the player's ZDO. Torpor starts locally in TryEnterTorpor and waits for
 * OnTorporAck, or starts on server order in OnForceTorpor and OnTorporResume, and ends through
 * EndTorpor, WakeLocal or the death paths. Update runs each frame: it advances the torpor timer,
 * checks the channel and calls many other modules' ClientUpdate, most of them wrapped so a failure
 * is only logged. Reset clears all of this and resets the other modules.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ClanWars;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Skills;
using ZaltaVel.Game.Hud;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// Stato VG del client, scritto nella ZDO del giocatore per renderlo leggibile agli
    /// altri. Tutte le mutazioni passano per il server salvo il timer di torpor, che e'
    /// puramente locale (se il server decide di no, il danno letale vero ricomincia dopo).
    /// </summary>
    internal static class VgClient
    {
        /// <summary>
        /// Becomes true only after OnState has stored server values. OnLocalPlayerSpawned writes
        /// the ZDO only when this is set, so a fresh spawn never overwrites ZDO keys with the zero
        /// defaults below.
        /// </summary>
        private static bool _hasState;
        /// <summary>
        /// Generation received in OnState, 0 after Reset. LocalAshTier and the wake time in
        /// TryEnterTorpor are both derived from it.
        /// </summary>
        private static int _gen;
        private static string _bloodline = "";
        /// <summary>
        /// Only its emptiness is used in this class: a non-empty seat is passed as true to
        /// FinalDeath28.TierFor and VgConfig28.WakeSeconds.
        /// </summary>
        private static string _seat = "";
        /// <summary>
        /// Set by OnState and by OnDiablerieResult. It is written to the ZDO and to custom data and
        /// handed to VgStatusEffects.SyncStain.
        /// </summary>
        private static long _stainUntil;
        /// <summary>
        /// Player id compared with GetPlayerID in BondsText, 0 when there is none.
        /// </summary>
        private static long _boundTo;
        /// <summary>
        /// Internal so other classes can read and change it. It is mirrored to the ZDO key
        /// vg_mist_cd_until by WriteState.
        /// </summary>
        internal static long MistCooldownUntilUtc;
        /// <summary>
        /// When nonzero it counts as one bond in BondCount if BondList is empty.
        /// </summary>
        internal static long RegnantOf;

        /// <summary>
        /// Order matters. The server is told first, then the ash tier is recorded, then the vampire
        /// state is wiped. Unlike OnBeheaded and OnAshes, this method does not call KillSelf; it
        /// only sets ForcedDeath.
        /// </summary>
        internal static void FinalDeath(Player p, string cause)
        {
            VgNet.ToServer("VG_FinalDeath", VgNet.Pkg(cause ?? ""));
            ZaltaVel.Game.Torpor28Game.AshPile28.MarkFinalDeath(LocalAshTier);
            // While this flag is set, AfterCure returns early, so a cure done by WipeVampirizm
            // does not also send VG_Cured. TryEnterTorpor also refuses during this window.
            _ashesInProgress = true;
            try
            {
                VgBloodSense.Stop(p);
                WipeVampirizm(p);
            }
            finally { _ashesInProgress = false; }
            ForcedDeath = true;
            Show(VgLang.T("$vg_msg_ashes_final_death"));
        }

        /// <summary>
        /// Picks the message in TorporBeginText. Every path that calls BeginTorpor sets this first.
        /// </summary>
        private static TorporSource _torporSource = TorporSource.Vampire;

        internal static TorporSource LocalTorporSource
        {
            get { return _torporSource; }
        }

        /// <summary>
        /// In torpor it turns the remaining ticks into seconds, clamped at 0. For example,
        /// 300,000,000 ticks left is 30 s, since TimeSpan has 10,000,000 ticks per second. Outside
        /// torpor it falls back to the stake timer from VgHunt.
        /// </summary>
        internal static float TorporSecondsLeft
        {
            get { return InTorpor ? (float)TimeSpan.FromTicks(Math.Max(0L, _torporUntil - VgState.NowTicks())).TotalSeconds : VgHunt.StakedSecondsLeft; }
        }

        /// <summary>
        /// With a valid generation, the tier comes from the generation and whether a seat is held.
        /// Otherwise it comes from the last tier kept by TorporClient28. It is read before
        /// WipeVampirizm on each final-death path.
        /// </summary>
        internal static AshTier LocalAshTier
        {
            get
            {
                return GenerationRules.IsValid(_gen)
                    ? FinalDeath28.TierFor(_gen, !string.IsNullOrEmpty(_seat))
                    : ZaltaVel.Game.Torpor28Game.TorporClient28.LastTier;
            }
        }

        /// <summary>
        /// Called at the end of BeginTorpor, after _torporUntil is set, so the Admin text sees the
        /// new remaining time. For example, 150 s left gives 150/60 = 2.5, shown as "2.5".
        /// </summary>
        private static string TorporBeginText(TorporSource s)
        {
            switch (s)
            {
                case TorporSource.Hunger: return "$vg_msg_p28_torpor_hunger";
                case TorporSource.Admin: return VgLang.T("$vg_msg_p28_torpor_admin", (TorporSecondsLeft / 60f).ToString("0.#"));
                default: return VgLang.T("$vg_msg_torpor_begin");
            }
        }

        /// <summary>
        /// Starts at -100 so the 5-second duplicate guard in OnTorporWake cannot match before any
        /// wake has happened.
        /// </summary>
        private static float _lastWakeAt = -100f;

        /// <summary>
        /// Returns at once for a missing or dead player. The steps run in order: note the wake
        /// time, leave torpor (passing tellServer through), raise health to at least 1, set revive
        /// health for a blood wake, adjust blood, report the reviver, show the message, and finally
        /// notify TorporClient28.
        /// </summary>
        internal static void WakeLocal(Player p, WakeKind kind, string byName, long byUid, bool tellServer)
        {
            if (p == null || p.IsDead()) return;
            _lastWakeAt = Time.time;
            if (InTorpor) EndTorpor(p, false, tellServer);
            // Guarantees at least 1 health for every wake kind. Only a blood wake then sets health
            // from the configured revive fraction.
            if (p.GetHealth() < 1f) p.SetHealth(1f);
            if (kind == WakeKind.Blood)
                p.SetHealth(ReviveRules.RevivedHealth(p.GetMaxHealth(), VgConfig9.ReviveHealthFraction.Value));
            // Runs after the health changes. It does nothing when the player is not an active
            // vampire or when the blood figures are unusable.
            ApplyWakeBlood(p, kind);
            // Only a blood wake with a known reviver id is reported back, carrying that id.
            if (kind == WakeKind.Blood && byUid != 0L) VgNet.ToServer("VG_VampireRevived", VgNet.Pkg(byUid));
            switch (kind)
            {
                // Falls back to 20 when the config entry is missing. The same fallback is used in
                // ApplyWakeBlood, so the message matches the default.
                case WakeKind.Timer: Show(VgLang.T("$vg_msg_p28_wake_timer", (VgConfig28.WakeBloodPercent?.Value ?? 20f).ToString("0"))); break;
                case WakeKind.StakeRemoved: Show(VgLang.T("$vg_msg_p28_wake_stake", byName ?? "")); break;
                case WakeKind.Blood: Show(VgLang.T("$vg_msg_p28_wake_blood", byName ?? "")); break;
                case WakeKind.Admin: Show("$vg_msg_p28_wake_admin"); break;
            }
            ZaltaVel.Game.Torpor28Game.TorporClient28.OnWoke();
        }

        /// <summary>
        /// Converts current blood to a percent of capacity. For example, 30 of 150 gives 20.
        /// Torpor28.WakeBloodPercent then picks a target percent for this wake kind, and a negative
        /// target leaves blood unchanged. Otherwise the blood is set through AdminClient26 by
        /// player name, using AdminPanel29.BloodAmount to turn the percent back into an amount.
        /// </summary>
        private static void ApplyWakeBlood(Player p, WakeKind kind)
        {
            try
            {
                object ctrl = VzReader.Controller();
                if (ctrl == null || !VzReader.IsActiveVampire(ctrl)) return;
                float capacity = VzReader.Capacity(ctrl);
                float blood = VzReader.Blood(ctrl);
                // Zero capacity would divide by zero in the percent below, and negative blood is
                // treated as unreadable.
                if (capacity <= 0f || blood < 0f) return;
                float target = Torpor28.WakeBloodPercent(kind, blood / capacity * 100f,
                                                        VgConfig28.WakeBloodPercent?.Value ?? 20f);
                if (target < 0f) return;
                string r = ZaltaVel.Game.Admin26.AdminClient26.SetBlood(
                               p.GetPlayerName(), AdminPanel29.BloodAmount(target, capacity));
                Plugin.Log.LogInfo("Torpor wake blood: " + VgText.Resolve(r));
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so WakeLocal continues with its messages
                // and the TorporClient28 notification.
                Plugin.Log.LogWarning("Torpor wake: the blood could not be set (" + e.GetBaseException().Message + ").");
            }
        }

        /// <summary>
        /// Fields are read in the order int kind, long reviver id, string reviver name.
        /// </summary>
        internal static void OnTorporWake(long sender, ZPackage pkg)
        {
            WakeKind kind = (WakeKind)pkg.ReadInt();
            long byUid = pkg.ReadLong();
            string byName = pkg.ReadString();
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // Drops a timer wake that arrives less than 5 s after a local wake when the player is
            // neither torpid nor staked. This stops a server timer wake that follows Update's own
            // timer wake from running WakeLocal a second time.
            if (kind == WakeKind.Timer && !InTorpor && !VgHunt.Staked && Time.time - _lastWakeAt < 5f) return;
            // The stake is cleared before waking so the later steps run on an unstaked player.
            if (VgHunt.Staked) VgHunt.ClearStakeFromServer(p);
            // tellServer is false because this wake came from the server.
            WakeLocal(p, kind, byName, byUid, false);
        }

        /// <summary>
        /// Fields are read as: long until, int source, bool holy exposure, then three floats for
        /// the stake position.
        /// </summary>
        internal static void OnTorporResume(long sender, ZPackage pkg)
        {
            long until = pkg.ReadLong();
            TorporSource src = (TorporSource)pkg.ReadInt();
            bool holyExposed = pkg.ReadBool();
            Vector3 stake = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // A stake source starts no torpor timer here; TorporSecondsLeft then falls back to the
            // stake time. For other sources, the local timer is restored as already acknowledged
            // unless torpor is already running.
            if (src != TorporSource.Stake && !InTorpor) { _torporSource = src; BeginTorpor(p, until, true); }
            ZaltaVel.Game.Torpor28Game.TorporClient28.BeginResume(p, holyExposed, stake);
            // Rounds up, so 12.2 s left is shown as 13.
            Show(VgLang.T("$vg_msg_p28_torpor_resumed", Mathf.CeilToInt(TorporSecondsLeft)));
        }

        /// <summary>
        /// Same final-death order as FinalDeath: record the ash tier, then wipe under the ashes
        /// flag. Here torpor and the stake are also dropped locally without telling the server, and
        /// the player is killed.
        /// </summary>
        internal static void OnBeheaded(long sender, ZPackage pkg)
        {
            string byName = pkg.ReadString();
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Show(VgLang.T("$vg_msg_p28_beheaded", byName));
            ZaltaVel.Game.Torpor28Game.AshPile28.MarkFinalDeath(LocalAshTier);
            _ashesInProgress = true;
            try
            {
                VgBloodSense.Stop(p);
                WipeVampirizm(p);
            }
            finally { _ashesInProgress = false; }
            // EndTorpor gets die = false because KillSelf is called once at the end, whether or
            // not the player was in torpor.
            if (InTorpor) EndTorpor(p, false, false);
            if (VgHunt.Staked) VgHunt.ClearStakeFromServer(p);
            KillSelf(p);
        }

        internal static long BoundTo
        {
            get { return _boundTo; }
        }

        internal static int Generation
        {
            get { return _gen; }
        }

        /// <summary>
        /// Never returns null, even if the field was set to null.
        /// </summary>
        internal static string KnownClan
        {
            get { return _bloodline ?? ""; }
        }

        /// <summary>
        /// Absolute time in VgState.NowTicks ticks. A value above 0 means in torpor and 0 means
        /// not, so every end path resets it to 0.
        /// </summary>
        private static long _torporUntil;
        /// <summary>
        /// False while a locally entered torpor waits for OnTorporAck. Server-started torpor sets
        /// it true at once.
        /// </summary>
        private static bool _torporAcked;

        internal static bool InTorpor
        {
            get { return _torporUntil > 0; }
        }

        /// <summary>
        /// True from OnDiablerieBegin until StopChannelLocal. Update and OnLocalDamaged cancel the
        /// channel only while it is set.
        /// </summary>
        private static bool _channelling;
        /// <summary>
        /// Target read from OnDiablerieBegin. Update looks it up each frame for the presence and
        /// range checks.
        /// </summary>
        private static ZDOID _channelVictim;
        /// <summary>
        /// Position at channel start. Moving more than 1 m away from it cancels the channel in
        /// Update.
        /// </summary>
        private static Vector3 _channelStart;
        /// <summary>
        /// Time.time at start, compared with _channelDuration for the HUD bar and the result wait.
        /// </summary>
        private static float _channelBegan;
        private static float _channelDuration;
        /// <summary>
        /// Set by OnDiablerieVictim and cleared whenever torpor ends or the player turns to ashes.
        /// </summary>
        private static bool _beingDiablerized;
        /// <summary>
        /// Guards the final-death paths. It is read by TryEnterTorpor and AfterCure.
        /// </summary>
        private static bool _ashesInProgress;

        internal static bool Channelling { get { return _channelling; } }
        internal static bool AshesInProgress { get { return _ashesInProgress; } }
        /// <summary>
        /// True if any of five conditions holds: torpor, staked, mist form, downed or fainted.
        /// Update uses it to ignore the blood sense and mist hotkeys.
        /// </summary>
        internal static bool ActionsBlocked
        {
            get { return InTorpor || VgHunt.Staked || VgMist.Active || ZaltaVel.Game.Downed.DownedModule.LocalDowned || ZaltaVel.Game.Feed.FeedFaint.LocalFainted; }
        }

        /// <summary>
        /// Adds holy exposure on top of ActionsBlocked.
        /// </summary>
        internal static bool AbilitiesBlocked
        {
            get { return ActionsBlocked || VgHunt.HolyExposed(Player.m_localPlayer); }
        }
        /// <summary>
        /// From duration minus this many seconds, Update treats the channel as waiting for the
        /// server's result and stops cancelling for a missing or distant target. With a 10 s
        /// duration, that begins at 9 s.
        /// </summary>
        private const float DiablerieFinishGrace = 1.0f;
        /// <summary>
        /// Two uses. After duration plus this wait, Update gives up on the result; with a 10 s
        /// channel, that is after 16 s. Also, OnDiablerieStop stays silent when a stop arrives
        /// within this many seconds of a result.
        /// </summary>
        private const float DiablerieResultWait = 6f;

        /// <summary>
        /// Each module reset sits in its own try/catch so one failure does not skip the others. The
        /// local fields are cleared after all module resets.
        /// </summary>
        internal static void Reset()
        {
            MistCooldownUntilUtc = 0L;
            RegnantOf = 0L;
            try { EmbraceWindowModule.Reset(); } catch { }
            try { ZaltaVel.Game.Feed.FeedModule.Reset(); } catch { }
            try { ZaltaVel.Game.Villages.VillagesModule.Reset(); } catch { }
            BondList.Clear();
            try { ZaltaVel.Game.Downed.DownedModule.Reset(); } catch { }
            try { ZaltaVel.Game.Elders.EldersModule.Reset(); } catch { }
            try { ZaltaVel.Game.Hud.HudModule.Reset(); } catch { }
            try { ZaltaVel.Game.Havens.HavensModule.Reset(); } catch { }
            try { ZaltaVel.Game.ClanPaths.ClanPathsModule.Reset(); } catch { }
            try { ZaltaVel.Game.Holy.HolyModule.Reset(); } catch { }
            try { ZaltaVel.Game.Bell.BellModule.Reset(); } catch { }
            try { ZaltaVel.Game.Gear.GearModule.Reset(); } catch { }
            try { ZaltaVel.Game.Gear21.Module21U.Reset(); } catch { }
            try { ZaltaVel.Game.Gear21.Module21P.Reset(); } catch { }
            try { ZaltaVel.Game.Gear21.Module21F.Reset(); } catch { }
            try { ZaltaVel.Game.Raids.RaidScheduler.Reset(); } catch { }
            try { ZaltaVel.Game.SectClans.SectClansModule.Reset(); } catch { }
            try { ZaltaVel.Game.SectAccess.SectAccessModule.Reset(); } catch { }
            try { ZaltaVel.Game.Layouts47.Layouts47Module.Reset(); } catch { }
            try { ZaltaVel.Game.Raids.SabbatModule.Reset(); } catch { }
            try { ZaltaVel.Game.Raids.HuntersModule.Reset(); } catch { }
            try { ZaltaVel.Game.Rov.RovModule.Reset(); } catch { }
            try { ZaltaVel.Game.Ward73.Ward73Game.Reset(); } catch { }
            try { ZaltaVel.Game.Spawn60.ChoiceWindow60.Reset(); } catch { }
            try { ZaltaVel.Game.Codex67.CodexWindow67.Reset(); } catch { }
            try { ZaltaVel.Game.Saga76.SagaWindow76.Reset(); } catch { }
            try { ZaltaVel.Game.Catalogue92ui.CatalogueWindow92.Reset(); } catch { }
            try { ZaltaVel.Game.Photo94.PhotoBooth94.Reset(); } catch { }
            try { ZaltaVel.Game.TestAs78.TestAs78Client.Reset(); } catch { }
            try { VgServer.Reset29(); } catch { }
            try { VgServer.Reset40(); ZaltaVel.Game.Board40.Board40Module.Reset(); ZaltaVel.Game.Villages41.VillageSites41Module.Reset(); } catch { }
            try { ZaltaVel.Game.Vcb51.Vcb51Game.Reset(); } catch { }
            try { ZaltaVel.Game.Vcb52.Vcb52Game.Reset(); } catch { }
            try { ZaltaVel.Game.Village54.NeedsClient54_1.Reset(); ZaltaVel.Game.Village54.CaravanClient54_2.Reset(); ZaltaVel.Game.Village51.UpgradeClient53_2.Reset(); ZaltaVel.Game.Village55.WorkClient55_3.Reset(); ZaltaVel.Game.Village55.Module55_6.Reset(); ZaltaVel.Game.Seasons67.SeasonClient67.Reset(); } catch { }
            // The admin panel is closed here rather than reset.
            try { ZaltaVel.Game.Admin29.AdminPanelClient29.Close(); } catch { }
            try { ZaltaVel.Game.Spawners31Game.Spawners31Client.Reset(); } catch { }
            try { ZaltaVel.Game.Torpor28Game.TorporClient28.Reset(); } catch { }
            try { ZaltaVel.Game.Torpor28Game.FrenzyClient28.Reset(); } catch { }
            try { VgServer.Reset26S5(); } catch { }
            try { ZaltaVel.Game.Legends.LegendsModule.Reset(); } catch { }
            try { ZaltaVel.Game.SeaBoss24.SeaBossModule.Reset(); } catch { }
            try { ZaltaVel.Game.Hildir24.HildirModule.Reset(); } catch { }
            try { ZaltaVel.Game.Companions.CompanionNone28Client.Reset(); ZaltaVel.Game.Companions.CompanionsInterop.Reset(); } catch { }
            try { ZaltaVel.Game.Lairs45.Part45_4.ZillahDark45.Reset(); } catch { }
            try { ZaltaVel.Game.HomeTowns60Game.HomeTowns60Game.Reset(); } catch { }
            // With _hasState false, the next spawn writes nothing to the ZDO until OnState arrives
            // again.
            _hasState = false;
            _gen = 0;
            _bloodline = "";
            _seat = "";
            _stainUntil = 0L;
            _torporUntil = 0L;
            _torporAcked = false;
            _channelling = false;
            _beingDiablerized = false;
            _ashesInProgress = false;
            PendingKind = ConversionKind.Unknown;
            PendingSire = ZDOID.None;
            ForcedDeath = false;
            // Passed null because no player is needed when clearing everything.
            VgBloodSense.Stop(null);
            VgHunt.Reset();
            VgMist.Reset();
            ClearBondPins();
            // All generation seats count as free again until OnSeats arrives.
            for (int i = 0; i < FreeSeat.Length; i++) FreeSeat[i] = true;
            // Without clan seat data, WouldRefuseEmbrace passes null for the clan seats.
            _haveClanSeats = false;
            _revertingConversion = false;
        }

        /// <summary>
        /// Clears only the per-life flags and keeps the server-given state. _torporUntil is zeroed
        /// directly, without EndTorpor, so no ZDO write, status removal or server message happens
        /// here.
        /// </summary>
        internal static void OnLocalPlayerSpawned(Player player)
        {
            _torporUntil = 0L;
            _channelling = false;
            _beingDiablerized = false;
            _ashesInProgress = false;
            ForcedDeath = false;
            VgHunt.OnLocalSpawned(player);
            // Restores the ZDO keys on the new body from the values already received.
            if (_hasState) WriteState(player);
            VgNet.ToServer("VG_Hello", VgNet.Pkg());
            try { ZaltaVel.Game.Terrain52.TerrainLock52Game.OnLocalPlayerSpawned(); } catch { }
            try { ZaltaVel.Game.TestAs78.TestAs78Client.OnLocalPlayerSpawned(); } catch { }
            try { ZaltaVel.Game.Rov.RaceReport.OnLocalSpawned(); } catch { }
            try
            {
                // The race picker is only told about the spawn when RovInterop reports it
                // installed. Errors from either call are ignored.
                if (ZaltaVel.Game.Rov.RovInterop.Installed)
                    ZaltaVel.Game.Rov.RovPicker81Game.OnLocalPlayerSpawned();
            }
            catch { }
        }

        /// <summary>
        /// Reads int generation, two strings (bloodline and seat), then four longs (stain,
        /// bound-to, mist cooldown and regnant). The order must match the sender. If there is no
        /// local player yet, the values are kept until OnLocalPlayerSpawned writes them.
        /// </summary>
        internal static void OnState(long sender, ZPackage pkg)
        {
            _gen = pkg.ReadInt();
            _bloodline = pkg.ReadString();
            _seat = pkg.ReadString();
            _stainUntil = pkg.ReadLong();
            _boundTo = pkg.ReadLong();
            MistCooldownUntilUtc = pkg.ReadLong();
            RegnantOf = pkg.ReadLong();
            _hasState = true;
            Player p = Player.m_localPlayer;
            if (p != null) WriteState(p);
        }

        /// <summary>
        /// Only the owner of the player's net view writes. Each key is set only when it differs
        /// from the stored value, so unchanged state causes no ZDO writes.
        /// </summary>
        private static void WriteState(Player p)
        {
            ZDO zdo = VgState.Zdo(p);
            if (zdo == null || !p.m_nview.IsOwner()) return;
            if (zdo.GetInt("vg_gen", 0) != _gen) zdo.Set("vg_gen", _gen);
            if (zdo.GetString("vg_bloodline", "") != _bloodline) zdo.Set("vg_bloodline", _bloodline);
            if (zdo.GetString("vg_seat", "") != _seat) zdo.Set("vg_seat", _seat);
            if (zdo.GetLong("vg_stain_until", 0L) != _stainUntil) zdo.Set("vg_stain_until", _stainUntil);
            if (zdo.GetLong("vg_bound_to", 0L) != _boundTo) zdo.Set("vg_bound_to", _boundTo);
            if (zdo.GetLong("vg_mist_cd_until", 0L) != MistCooldownUntilUtc) zdo.Set("vg_mist_cd_until", MistCooldownUntilUtc);
            if (zdo.GetLong("vg_regnant_of", 0L) != RegnantOf) zdo.Set("vg_regnant_of", RegnantOf);
            // For example, generation 9 with an empty bloodline, empty seat and zero stain gives
            // "generation=9;bloodline=;seat=;stain_until=0".
            p.m_customData["vgmod.zaltavel.state"] = $"generation={_gen};bloodline={_bloodline};seat={_seat};stain_until={_stainUntil}";
            VgStatusEffects.SyncStain(p, _stainUntil);
        }

        /// <summary>
        /// The resolved text is shown in the middle of the screen and also added to chat under the
        /// mod name when chat exists.
        /// </summary>
        internal static void OnMessage(long sender, ZPackage pkg)
        {
            string text = VgText.Resolve(pkg.ReadString());
            Show(text);
            Terminal chat = Chat.instance;
            if (chat != null) chat.AddString(VgText.ModName, text, Talker.Type.Normal, false);
        }

        /// <summary>
        /// Replies go only to the console and the log, not to the screen centre.
        /// </summary>
        internal static void OnCommandReply(long sender, ZPackage pkg)
        {
            string text = VgText.Resolve(pkg.ReadString());
            Console cons = Console.instance;
            if (cons != null) cons.Print(text);
            Plugin.Log.LogInfo("vg: " + text);
        }

        /// <summary>
        /// Does nothing when there is no local player, so the handlers can call it freely.
        /// </summary>
        internal static void Show(string text)
        {
            Character local = Player.m_localPlayer;
            if (local != null) local.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Ignored for any player other than the local one. The sire is only sent for a bite; every
        /// other kind sends ZDOID.None. While OnConvertNow's Convert() runs, PendingKind is
        /// AdminEmbrace, so a call here in that window reports that kind.
        /// </summary>
        internal static void AfterConvert(VampireController controller)
        {
            Player p = controller._player;
            if (p == null || p != Player.m_localPlayer) return;
            ConversionKind kind = PendingKind;
            ZDOID sire = kind == ConversionKind.Bite ? PendingSire : ZDOID.None;
            VgNet.ToServer("VG_Converted", VgNet.Pkg((int)kind, sire));
        }

        /// <summary>
        /// True only while OnRevertConversion runs Cure, so AfterCure does not report VG_Cured for
        /// a conversion the server refused.
        /// </summary>
        private static bool _revertingConversion;

        /// <summary>
        /// Skips the report during a final-death wipe or a refused-conversion revert, because those
        /// cures are not player cures.
        /// </summary>
        internal static void AfterCure(VampireController controller)
        {
            Player p = controller._player;
            if (p == null || p != Player.m_localPlayer) return;
            if (_ashesInProgress || _revertingConversion) return;
            VgNet.ToServer("VG_Cured", VgNet.Pkg());
        }

        /// <summary>
        /// True only when OnSeats read a full set of clan seat flags.
        /// </summary>
        private static bool _haveClanSeats;

        /// <summary>
        /// The first three bools fill FreeSeat[1] to FreeSeat[3]; index 0 is never written here.
        /// </summary>
        internal static void OnSeats(long sender, ZPackage pkg)
        {
            for (int gen = 1; gen <= 3; gen++) FreeSeat[gen] = pkg.ReadBool();
            // Seats v2: ClanSeatsV2 compatto in coda. Vecchio server = terminazione legacy:
            // la decisione di conversione torna all'inferenza a tre generazioni.
            bool complete = true;
            // Clan flags are read only while bytes remain. At the first missing one, the remaining
            // entries keep their old values and complete stays false. For example, a package with
            // only the three generation bools leaves _haveClanSeats false.
            for (int i = 0; i < FreeClanSeat.Length; i++)
            {
                if (complete && pkg.GetPos() < pkg.Size()) FreeClanSeat[i] = pkg.ReadBool();
                else complete = false;
            }
            _haveClanSeats = complete;
        }

        /// <summary>Solo anteprima di anticipo: prima del consumo autoritativo.</summary>
        internal static bool WouldRefuseEmbrace(int sireGeneration, string sireClan)
        {
            // A sire whose generation cannot embrace is refused outright. Otherwise
            // EmbraceRules.Decide returns 0 for a refusal, using the stored seat flags and the
            // configured full-generation rule.
            if (!GenerationRules.CanEmbrace(sireGeneration)) return true;
            int d = EmbraceRules.Decide(sireGeneration,
                g => EmbraceRules.PreviewSeatFree(g, sireClan, FreeSeat,
                       _haveClanSeats ? FreeClanSeat : null), VgConfig.Settings.FullGenerationRule);
            return d == 0;
        }

        /// <summary>
        /// Il server ha rifiutato la conversione: la si annulla in locale.
        /// </summary>
        internal static void OnRevertConversion(long sender, ZPackage pkg)
        {
            // Reads one reason string, which may be empty.
            string reason = pkg.ReadString();
            Player p = Player.m_localPlayer;
            if (p == null) return;
            VampireController ctrl = VampireController.Ensure(p);
            // Cure is attempted only when the character is actually a vampire. The reason is shown
            // in either case.
            if (ctrl.State.IsVampire)
            {
                _revertingConversion = true;
                try { if (!ctrl.Cure()) Plugin.Log.LogWarning("Could not revert the refused conversion."); }
                finally { _revertingConversion = false; }
            }
            if (!string.IsNullOrEmpty(reason)) Show(VgText.Resolve(reason));
        }

        /// <summary>
        /// A character that is already a vampire is only reported as an AdminEmbrace conversion,
        /// with no Convert call.
        /// </summary>
        internal static void OnConvertNow(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            VampireController ctrl = VampireController.Ensure(p);
            if (ctrl.State.IsVampire)
            {
                VgNet.ToServer("VG_Converted", VgNet.Pkg((int)ConversionKind.AdminEmbrace, ZDOID.None));
                return;
            }
            // PendingKind is restored to Unknown in the finally, even if Convert throws, so a
            // later conversion is not mislabelled.
            PendingKind = ConversionKind.AdminEmbrace;
            bool ok;
            try { ok = ctrl.Convert(); }
            finally { PendingKind = ConversionKind.Unknown; }
            // A false return from Convert is reported to the server as VG_EmbraceFailed.
            if (!ok) VgNet.ToServer("VG_EmbraceFailed", VgNet.Pkg());
        }

        /// <summary>
        /// Chiamato prima che il danno letale uccida il giocatore: se la condizione
        /// torpor e' soddisfatta si entra in tale stato e il danno letale viene annullato.
        /// Ritorna true se il danno diventa un congelamento.
        /// </summary>
        internal static bool TryEnterTorpor(Player victim, Player attacker, float incomingDamage)
        {
            // Refuses while already in torpor or while turning to ashes, so the lethal hit from
            // KillSelf is not turned into torpor.
            if (InTorpor || _ashesInProgress) return false;
            if (!TorporRules.ShouldEnterTorpor(VgState.IsVampire(victim), attacker != null,
                VgState.IsVampire(attacker), attacker == victim,
                victim.GetHealth(), incomingDamage)) return false;
            // The wake delay comes from generation and seat via VgConfig28, is adjusted for the
            // local haven tier by Havens37, and is turned into ticks. For example, 120 s gives now
            // + 1,200,000,000 ticks.
            long until = VgState.NowTicks() + (long)(Havens37.WakeSeconds(
                VgConfig28.WakeSeconds(_gen, !string.IsNullOrEmpty(_seat)),
                Havens37.Of(ZaltaVel.Game.Havens.VgConfig37H.Table, ZaltaVel.Game.Havens.Havens37Game.LocalTier))
                * TimeSpan.TicksPerSecond);
            _torporSource = TorporSource.Vampire;
            // acked is false here; OnTorporAck later confirms the torpor or ends it with death.
            BeginTorpor(victim, until, false);
            VgNet.ToServer("VG_TorporEnter", VgNet.Pkg(attacker.GetZDOID()));
            return true;
        }

        /// <summary>
        /// Mist is aborted first. Then the fields and 1 health are set, and the end time goes to
        /// the ZDO for other clients. Escape is blocked until 5 s past the wake time. Blood sense
        /// and any channel are stopped, with the server told about the channel. The torpor effect
        /// gets the remaining seconds and bat form is ended. The message comes last so the Admin
        /// text reads the new time.
        /// </summary>
        private static void BeginTorpor(Player p, long until, bool acked)
        {
            VgMist.Abort(p); // torpor mentre si nebulizza -> niente fuga gratis
            _torporUntil = until;
            _torporAcked = acked;
            p.SetHealth(1f);
            ZDO zdo = VgState.Zdo(p);
            if (zdo != null && p.m_nview.IsOwner()) zdo.Set("vg_torpor_until", until);
            VgHunt.SetEscapeBlocked(p, until + 5L * TimeSpan.TicksPerSecond);
            VgBloodSense.Stop(p);
            CancelChannel(VgLang.T("$vg_reason_torpor_fell"), true);
            VgStatusEffects.ApplyTorpor(p, (float)TimeSpan.FromTicks(Math.Max(0L, until - VgState.NowTicks())).TotalSeconds);
            try { VampireController.Local?.BatForm?.End(false); } catch { }
            Show(TorporBeginText(_torporSource));
        }

        /// <summary>
        /// Reads a bool and a long. The reply is ignored when the player is no longer in torpor.
        /// </summary>
        internal static void OnTorporAck(long sender, ZPackage pkg)
        {
            bool granted = pkg.ReadBool();
            long until = pkg.ReadLong();
            Player p = Player.m_localPlayer;
            if (p == null || !InTorpor) return;
            if (!granted)
            {
                // Il server non ha riconosciuto questa morte (cache scaduta, crash, generazione
                // cambiata in mezzo): meglio morire che restare addormentato senza regole.
                Plugin.Log.LogInfo("Server rejected torpor; the lethal hit applies.");
                // Dies with tellServer false, since the server already refused.
                EndTorpor(p, true, false);
            }
            else { _torporAcked = true; _torporUntil = until; ZDO zdo = VgState.Zdo(p); if (zdo != null && p.m_nview.IsOwner()) zdo.Set("vg_torpor_until", until); }
        }

        /// <summary>
        /// Ignored while already in torpor, so the current source and timer are kept.
        /// </summary>
        internal static void OnForceTorpor(long sender, ZPackage pkg)
        {
            long until = pkg.ReadLong();
            TorporSource src = (TorporSource)pkg.ReadInt();
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || InTorpor) return;
            _torporSource = src;
            BeginTorpor(p, until, true);
        }

        /// <summary>
        /// The fields and the ZDO marker are cleared before any death. This way, KillSelf's lethal
        /// hit is not met by an active torpor that would hold health at 1.
        /// </summary>
        private static void EndTorpor(Player p, bool die, bool tellServer)
        {
            _torporUntil = 0L;
            _torporAcked = false;
            _beingDiablerized = false;
            ZDO zdo = VgState.Zdo(p);
            if (zdo != null && p.m_nview.IsOwner()) zdo.Set("vg_torpor_until", 0L);
            VgStatusEffects.RemoveTorpor(p);
            if (tellServer) VgNet.ToServer("VG_TorporEnd", VgNet.Pkg(die));
            if (die) KillSelf(p);
        }

        /// <summary>
        /// Shows the "left torpor" message and then kills the player.
        /// </summary>
        internal static void OnDieNow(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Show(VgLang.T("$vg_msg_torpor_left"));
            KillSelf(p);
        }

        /// <summary>
        /// Set by KillSelf and FinalDeath, and cleared on spawn and by Reset.
        /// </summary>
        internal static bool ForcedDeath;

        /// <summary>
        /// Does nothing for a missing or dead player. A 10,000,000-point undefined hit is applied
        /// at the player's position. If that throws or leaves the player alive with health above 0,
        /// health is set to 0 directly.
        /// </summary>
        internal static void KillSelf(Player p)
        {
            if (p == null || p.IsDead()) return;
            ForcedDeath = true;
            HitData hit = new HitData();
            hit.m_damage.m_damage = 10000000f;
            hit.m_point = p.transform.position;
            hit.m_hitType = HitData.HitType.Undefined;
            try { p.ApplyDamage(hit, false, false); }
            catch (Exception e) { Plugin.Log.LogWarning("ApplyDamage for death failed: " + e.Message); }
            if (!p.IsDead() && p.GetHealth() > 0f) p.SetHealth(0f);
        }

        /// <summary>
        /// Returns false only when neither a torpid vampire nor a torpid boss is in range. Every
        /// other outcome, including refusals with a message, returns true. Checks run in this
        /// order: caller is a vampire; no channel is running; no request in the last 2 s; both
        /// hands empty; not blocked by ClanWars spawn protection.
        /// </summary>
        internal static bool TryStartDiablerie(Player self)
        {
            if (self == null || self != Player.m_localPlayer) return false;
            Player victim = FindTorpidVampire(self, VgConfig.Settings.DiablerieRange);
            if (victim == null) return TryStartBossDrain(self);
            if (!VgState.IsVampire(self))
            {
                Show(VgLang.T("$vg_msg_diablerie_need_generation"));
                return true;
            }
            // A press 1.5 s after the last request is consumed silently.
            if (_channelling || Time.time - _requestSentAt < 2f) return true;
            if (self.GetRightItem() != null || self.GetLeftItem() != null)
            {
                Show(VgLang.T("$vg_msg_diablerie_hands_empty"));
                return true;
            }
            if (Plugin.ClanWarsLoaded && VgConfig.Settings.SpawnZoneProtectsVampires && ClanWarsCompat.Blocks(victim, self))
            {
                Show(VgLang.T("$vg_msg_diablerie_spawn_safe"));
                return true;
            }
            _requestSentAt = Time.time;
            // Clears the last-result time so a stop reply for this new request is shown.
            MarkDiablerieRequest();
            VgNet.ToServer("VG_DiablerieStart", VgNet.Pkg(victim.GetZDOID()));
            return true;
        }

        /// <summary>Il vampiro in torpor o impalato piu' vicino entro il raggio.</summary>
        private static Player FindTorpidVampire(Player self, float range)
        {
            // Starting at the range means only players within it are kept. A player at the same
            // distance as the current best replaces it, so the later one wins a tie.
            Player best = null;
            float bestDist = range;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == self || other.IsDead()) continue;
                if (!VgState.IsTorpid(other) && !VgState.IsStaked(other)) continue;
                if (!VgState.IsVampire(other)) continue;
                float d = Vector3.Distance(self.transform.position, other.transform.position);
                if (d > bestDist) continue;
                best = other;
                bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// Reads the target ZDOID and the duration in seconds. The start position and time are
        /// recorded for the checks in Update. A failing emote is ignored.
        /// </summary>
        internal static void OnDiablerieBegin(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            _channelVictim = pkg.ReadZDOID();
            _channelDuration = pkg.ReadSingle();
            _channelling = true;
            _channelStart = p.transform.position;
            _channelBegan = Time.time;
            try { p.StartEmote("kneel", false); } catch { }
            Show(VgLang.T("$vg_msg_diablerie_begin"));
        }

        /// <summary>
        /// -100 puts the last result well outside the 6-second window, so OnDiablerieStop will not
        /// stay silent.
        /// </summary>
        internal static void MarkDiablerieRequest()
        {
            _lastDiablerieResultAt = -100f;
        }

        internal static void OnDiablerieStop(long sender, ZPackage pkg)
        {
            // With no channel running, the reply is "not possible". It is skipped within 6 s after
            // a result, for example a stop that arrives 2 s after OnDiablerieResult.
            string reason = pkg.ReadString();
            bool was = _channelling;
            StopChannelLocal();
            if (!was && Time.time - _lastDiablerieResultAt < DiablerieResultWait) return;
            Show(was ? VgLang.T("$vg_msg_diablerie_interrupted", reason) : VgLang.T("$vg_msg_diablerie_not_possible", reason));
        }

        /// <summary>
        /// Does nothing when no channel is running, so BeginTorpor can call it every time.
        /// </summary>
        internal static void CancelChannel(string reason, bool tellServer)
        {
            if (!_channelling) return;
            StopChannelLocal();
            if (tellServer) VgNet.ToServer("VG_DiablerieCancel", VgNet.Pkg(reason));
            Show(VgLang.T("$vg_msg_diablerie_interrupted", reason));
        }

        /// <summary>
        /// The emote is only stopped if the player is in one, and errors from it are ignored.
        /// </summary>
        private static void StopChannelLocal()
        {
            _channelling = false;
            Player p = Player.m_localPlayer;
            if (p != null && p.InEmote())
            {
                try { p.StopEmote(); } catch { }
            }
        }

        internal static void OnDiablerieResult(long sender, ZPackage pkg)
        {
            // Reads int result, int generation, float share consumed and long stain end.
            int result = pkg.ReadInt();
            int gen = pkg.ReadInt();
            float consumed = pkg.ReadSingle();
            long stainUntil = pkg.ReadLong();
            StopChannelLocal();
            _lastDiablerieResultAt = Time.time;
            VampireController ctrl = VampireController.Local;
            // A stronger victim ends with a generation message only: no blood is spent and the
            // stain is not updated.
            if (result == (int)DiablerieKind.StrongerVictim)
            {
                Show(VgLang.T("$vg_msg_diablerie_complete_gen", gen));
                return;
            }
            if (ctrl != null && consumed > 0f)
            {
                // Spends that share of current blood, clamped to 0 to 1. For example, 80 blood
                // with 0.25 spends 20, and a share above 1 spends everything.
                float amount = ctrl.State.Blood * Mathf.Clamp01(consumed);
                if (amount > 0f && !ctrl.SpendBlood(amount)) Plugin.Log.LogWarning("Could not remove blood after diablerie.");
            }
            _stainUntil = stainUntil;
            Player p = Player.m_localPlayer;
            // Writes the new stain to the ZDO right away.
            if (p != null) WriteState(p);
            Show(VgLang.T("$vg_msg_diablerie_complete_weaker"));
        }

        internal static void OnDiablerieVictim(long sender, ZPackage pkg)
        {
            // One bool: true when draining starts against the local player, false when it stops.
            _beingDiablerized = pkg.ReadBool();
            Show(_beingDiablerized ? VgLang.T("$vg_msg_diablerie_in_progress") : VgLang.T("$vg_msg_diablerie_stopped"));
        }

        /// <summary>
        /// Unlike EndTorpor, torpor is cleared directly and the server is not told. The ashes flag
        /// stays set through KillSelf so TryEnterTorpor refuses the lethal hit.
        /// </summary>
        internal static void OnAshes(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ZaltaVel.Game.Torpor28Game.AshPile28.MarkFinalDeath(LocalAshTier);
            _ashesInProgress = true;
            _torporUntil = 0L;
            _beingDiablerized = false;
            ZDO zdo = VgState.Zdo(p);
            if (zdo != null && p.m_nview.IsOwner()) zdo.Set("vg_torpor_until", 0L);
            VgStatusEffects.RemoveTorpor(p);
            WipeVampirizm(p);
            Show(VgLang.T("$vg_msg_ashes_final_death"));
            KillSelf(p);
            _ashesInProgress = false;
        }

        /// <summary>
        /// Rimozione completa dello stato Vampirizm: progressione del Blood Altar azzerata,
        /// cura, skill Vampirism azzerata e salvataggio.
        /// </summary>
        internal static void WipeVampirizm(Player p)
        {
            // When the controller cannot persist, the method only logs and returns, leaving
            // everything unchanged.
            VampireController ctrl = VampireController.Ensure(p);
            if (!ctrl.CanPersist) { Plugin.Log.LogError("Vampirizm refuses changes to this character (protected save); vampire state could not be wiped."); return; }
            try
            {
                SacrificeProgression oldSacrifices = ctrl.State.Sacrifices ?? new SacrificeProgression();
                // Keeps the existing receipts and rejected operations, or empty ordinal-keyed
                // collections, while dropping any active ritual.
                ctrl.State.Sacrifices = new SacrificeProgression
                {
                    Receipts = oldSacrifices.Receipts ?? new System.Collections.Generic.Dictionary<string, SacrificeReceipt>(StringComparer.Ordinal),
                    RejectedOperations = oldSacrifices.RejectedOperations ?? new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal),
                    ActiveRitual = null
                };
            }
            catch (Exception e) { Plugin.Log.LogError("Could not clear Blood Altar progression: " + e); }
            // Cure runs only on a vampire. A false return is logged and the remaining steps still
            // run.
            if (ctrl.State.IsVampire && !ctrl.Cure()) Plugin.Log.LogWarning("Vampirizm Cure() returned false.");
            try { VampirismSkill.SetLevel(p, 0f); }
            catch (Exception e) { Plugin.Log.LogError("Could not reset the Vampirism skill: " + e); }
            // Saves even when an earlier step logged an error, so the partial wipe is kept.
            ctrl.SaveState();
        }

        /// <summary>
        /// Does nothing without a local player or a network instance. Module updates run before the
        /// torpor and channel checks. Input and per-feature updates run after them.
        /// </summary>
        internal static void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;

            try { EmbraceWindowModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Embrace window client update failed: " + e.Message); }
            try { ZaltaVel.Game.Spawn60.ChoiceWindow60.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Choice window update failed: " + e.Message); }
            try { ZaltaVel.Game.Codex67.CodexWindow67.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Codex window update failed: " + e.Message); }
            try { ZaltaVel.Game.Saga76.SagaClient76.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Saga window update failed: " + e.Message); }
            try { ZaltaVel.Game.Catalogue92ui.CatalogueWindow92.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Catalogue window update failed: " + e.Message); }
            try { ZaltaVel.Game.Photo94.PhotoBooth94.ClientUpdate(); }
            catch (Exception e) { Plugin.Log.LogError("Photo booth update failed: " + e.Message); }
            try { ZaltaVel.Game.Feed.FeedModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Feed client update failed: " + e.Message); }
            try { ZaltaVel.Game.Villages.VillagesModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Villages client update failed: " + e.Message); }

            if (InTorpor)
            {
                // Dying in torpor only zeroes the timer. The ZDO marker and status effect are not
                // touched here.
                if (p.IsDead()) _torporUntil = 0L;
                else
                {
                    // Holds the torpid body at 1 health unless VgHunt has a final death pending.
                    if (p.GetHealth() < 1f && !VgHunt.FinalDeathPending) p.SetHealth(1f);
                    // The timer wake tells the server. Its reply is filtered by the 5-second guard
                    // in OnTorporWake.
                    if (VgState.NowTicks() >= _torporUntil)
                        WakeLocal(p, WakeKind.Timer, "", 0L, true);
                }
            }

            if (_channelling)
            {
                float channelElapsed = Time.time - _channelBegan;
                // With a 10 s duration, this becomes true at 9 s. The channel is stopped locally
                // and cancelled with the server once more than 16 s have passed.
                bool serverAwailsFinalResult = channelElapsed >= _channelDuration - DiablerieFinishGrace;
                // Before the give-up case, moving more than 1 m from the start position cancels
                // the channel.
                if (serverAwailsFinalResult && channelElapsed > _channelDuration + DiablerieResultWait)
                {
                    StopChannelLocal();
                    VgNet.ToServer("VG_DiablerieCancel", VgNet.Pkg(VgLang.T("$vg_reason_diablerie_no_result")));
                }
                else if (Vector3.Distance(p.transform.position, _channelStart) > 1.0f)
                    CancelChannel(VgLang.T("$vg_reason_client_moved"), true);
                else
                {
                    ZDO vzdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(_channelVictim);
                    // Boss prey gets 8 m of extra reach, the same extra radius TryStartBossDrain
                    // searches with.
                    bool bossPrey = vzdo != null && (VgBosses.IsTorpid(vzdo) || vzdo.GetBool("vg_boss_drained", false));
                    // A target that has gone cancels the channel only before the final stretch;
                    // after that, the server's result is awaited.
                    if (vzdo == null)
                    {
                        if (!serverAwailsFinalResult) CancelChannel(VgLang.T("$vg_reason_client_target_gone"), true);
                    }
                    else if (Vector3.Distance(p.transform.position, vzdo.GetPosition()) > VgConfig.Settings.DiablerieRange + 0.35f + (bossPrey ? 8f : 0f))
                    {
                        // The allowed distance is the diablerie range plus 0.35 m, plus 8 m for a
                        // boss. With a range of 3, that is 3.35 m, or 11.35 m for a boss.
                        if (!serverAwailsFinalResult) CancelChannel(VgLang.T("$vg_reason_client_out_of_range"), true);
                    }
                }
            }

            try { ZaltaVel.Game.Gear.GearModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Gear client update failed: " + e.Message); }
            VgResist.Update(p);

            // The hotkeys work only for a living vampire who is not blocked by ActionsBlocked.
            if (!p.IsDead() && VgState.IsVampire(p) && !ActionsBlocked)
            {
                if (VgInput.Pressed("VgBloodSense")) VgBloodSense.Toggle(p);
                if (VgInput.Pressed("VgMistEscape")) VgMist.RequestEscape(p);
            }
            // These updates run every frame, blocked or not, so active effects can run out.
            VgBloodSense.Update(p);
            VgMist.Update(p);
            VgHunt.Update(p);
            DayNight.UpdateBedRest(p);
            try { ZaltaVel.Game.Downed.DownedModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Downed client update failed: " + e.Message); }
            try { ZaltaVel.Game.Elders.EldersModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Elders client update failed: " + e.Message); }
            try { ZaltaVel.Game.Hud.HudModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Hud client update failed: " + e.Message); }
            try { ZaltaVel.Game.Havens.HavensModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Havens client update failed: " + e.Message); }
            try { ZaltaVel.Game.ClanPaths.ClanPathsModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("ClanPaths client update failed: " + e.Message); }
            try { ZaltaVel.Game.Bell.BellModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Bell client update failed: " + e.Message); }
            // Failures here are reported once through LegendsInterop.WarnOnce instead of being
            // logged every frame.
            try { ZaltaVel.Game.Legends.LegendsModule.ClientUpdate(p); }
            catch (Exception e) { ZaltaVel.Game.Legends.LegendsInterop.WarnOnce("client-update", "Valheim Legends client update failed (not reported again): " + e.Message); }
            try { ZaltaVel.Game.Hildir24.HildirModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Hildir client update failed: " + e.Message); }
            try { ZaltaVel.Game.Companions.CompanionNone28Client.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Companions client update failed: " + e.Message); }
            try { ZaltaVel.Game.Raids.RaidMusic.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Raid music update failed: " + e.Message); }
            try { ZaltaVel.Game.Rov.RaceReport.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Race report update failed: " + e.Message); }
            try { ZaltaVel.Game.SectClans.SectClansModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("SectClans client update failed: " + e.Message); }
            try { ZaltaVel.Game.SectAccess.SectAccessModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("SectAccess client update failed: " + e.Message); }
            try { ZaltaVel.Game.Raids.SabbatModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Raider client update failed: " + e.Message); }
            try { ZaltaVel.Game.Raids.HuntersModule.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Hunters client update failed: " + e.Message); }
            try { ZaltaVel.Game.Admin29.AdminPanelClient29.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Admin panel update failed: " + e.Message); }
            try { ZaltaVel.Game.Board40.BoardWindow40.ClientUpdate(p); ZaltaVel.Game.Board40.Lineage40Client.ClientUpdate(p); ZaltaVel.Game.Board40.Bounty40Client.ClientUpdate(); ZaltaVel.Game.Villages41.VillageSites41Client.ClientTick(p); }
            catch (Exception e) { Plugin.Log.LogError("Board window update failed: " + e.Message); }
            try { ZaltaVel.Game.Torpor28Game.TorporClient28.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Torpor client update failed: " + e.Message); }
            try { ZaltaVel.Game.Spawners31Game.Spawners31Client.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Spawner client update failed: " + e.Message); }
            try { ZaltaVel.Game.Torpor28Game.FrenzyClient28.ClientUpdate(p); }
            catch (Exception e) { Plugin.Log.LogError("Frenzy client update failed: " + e.Message); }
            UpdateBondPins();
            VgBosses.ClientUpdate(p);
        }

        /// <summary>Il client sente il danno fisico prima del server ed annulla il canale sul posto.</summary>
        internal static void OnLocalDamaged(float damage)
        {
            // Zero damage does not cancel a channel, but VgHunt is told about every damage value.
            if (_channelling && damage > 0f) CancelChannel(VgLang.T("$vg_reason_client_took_damage"), true);
            VgHunt.OnLocalDamaged(damage);
        }

        // ---- HUD ----------------------------------------------------------

        private static GUIStyle _box;

        /// <summary>
        /// The GUI style is built on first use, because GUI.skin is only available inside OnGUI.
        /// </summary>
        internal static void OnGUI()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (_box == null)
            {
                _box = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            }
            ZaltaVel.Game.Torpor28Game.FrenzyClient28.OnGUI();
            VgBloodSense.OnGUI();
            VgHunt.OnGUI();
            if (_channelling)
            {
                float elapsed = Time.time - _channelBegan;
                // The duration is floored at 0.1 s to avoid dividing by zero. For example, 4 s
                // into a 10 s channel gives 0.4, shown as "40".
                float frac = Mathf.Clamp01(elapsed / Mathf.Max(0.1f, _channelDuration));
                // A 300 by 34 box is centred at 70% of screen height. The inner fill is inset by 2
                // px and its width is scaled by frac.
                Rect r = new Rect(Screen.width / 2f - 150, Screen.height * 0.70f, 300, 34);
                GUI.Box(r, "");
                GUI.Box(new Rect(r.x + 2, r.y + 2, (r.width - 4) * frac, r.height - 4), "");
                GUI.Label(r, VgText.L("$vg_ui_diablerie_progress", (frac * 100f).ToString("0")), _box);
            }
            if (InTorpor)
            {
                // The same tick-to-seconds conversion as TorporSecondsLeft, drawn at 25% of screen
                // height.
                float left = (float)TimeSpan.FromTicks(Math.Max(0L, _torporUntil - VgState.NowTicks())).TotalSeconds;
                GUI.Label(new Rect(Screen.width / 2f - 150, Screen.height * 0.25f, 300, 34),
                    VgText.L("$vg_ui_torpor_left", left.ToString("0")), _box);
            }
        }

        // ---- legami e marcatori (mappa) -----------------------------------

        internal static void OnReviveCharge(long sender, ZPackage pkg)
        {
            // Reads a float amount and the name of the one revived.
            float amount = pkg.ReadSingle();
            string upon = pkg.ReadString();
            VampireController ctrl = VampireController.Local;
            if (ctrl == null) return;
            // Never spends more than is held. For example, amount 50 with 30 blood spends 30 and
            // shows "30".
            float spend = Mathf.Min(amount, ctrl.State.Blood);
            if (spend > 0f && !ctrl.SpendBlood(spend)) Plugin.Log.LogWarning("Could not take the revive blood cost.");
            Show(VgLang.T("$vg_msg_revive_gave_blood", spend.ToString("0"), upon));
        }

        internal static void OnBondPos(long sender, ZPackage pkg)
        {
            // Reads a long id, a string name and a Vector3 position. Nothing happens without a
            // minimap.
            long pid = pkg.ReadLong();
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            Minimap map = Minimap.instance;
            if (map == null) return;
            // An existing pin only moves and gets a new seen time, so repeated updates do not add
            // pins.
            if (BondPins.TryGetValue(pid, out BondPin bp) && bp.Pin != null)
            {
                bp.Pin.m_pos = pos;
                bp.Seen = Time.time;
                return;
            }
            Minimap.PinData pin = map.AddPin(pos, Minimap.PinType.Icon3, VgText.L("$vg_name_client_bond_pin", name),
                false, false, 0L, default);
            // New pins start with the current time so UpdateBondPins keeps them for 6 s.
            BondPins[pid] = new BondPin { Pin = pin, Seen = Time.time };
        }

        internal static int BondCount
        {
            // The list size wins when it is not empty. An empty list with a nonzero regnant counts
            // as 1, otherwise 0.
            get { return BondList.Count > 0 ? BondList.Count : (RegnantOf != 0L ? 1 : 0); }
        }

        internal static void OnBondList(long sender, ZPackage pkg)
        {
            // The list is cleared before reading. At most 1000 entries are read; any beyond that
            // are left unread.
            int n = pkg.ReadInt();
            BondList.Clear();
            for (int i = 0; i < n && i < 1000; i++)
                BondList.Add(new BondedVampire(pkg.ReadLong(), pkg.ReadString()));
        }

        /// <summary>
        /// Gives the pin's current position, or false with Vector3.zero when there is no pin.
        /// </summary>
        internal static bool BondPinPosition(long playerId, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (!BondPins.TryGetValue(playerId, out BondPin bp) || bp.Pin == null) return false;
            pos = bp.Pin.m_pos;
            return true;
        }

        /// <summary>Leggibile: il regnante non e nella lista al pari degli altri legami.</summary>
        internal static string BondsText()
        {
            // The regnant's name is looked up among loaded players. If they are not loaded, the id
            // is shown through a language string instead.
            string reg = null;
            if (_boundTo != 0L)
            {
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.GetPlayerID() != _boundTo) continue;
                    reg = pl.GetPlayerName();
                    break;
                }
                if (reg == null) reg = VgLang.T("$vg_word_client_player_id", _boundTo);
            }
            return BondListRules.ListText(BondList, reg);
        }

        /// <summary>
        /// Stale keys are collected in a reused list first, because removing entries from a
        /// Dictionary while enumerating it throws.
        /// </summary>
        internal static void UpdateBondPins()
        {
            if (BondPins.Count == 0 || Minimap.instance == null) return;
            List<long> stale = StaleBondPins;
            stale.Clear();
            foreach (KeyValuePair<long, BondPin> kv in BondPins)
            {
                // nessun update da 6 s = il legame e sparito / il vampiro e offline
                if (Time.time - kv.Value.Seen > 6f) stale.Add(kv.Key);
            }
            foreach (long k in stale)
            {
                // Errors from removing a pin are ignored, and the entry is dropped in any case.
                try { if (BondPins[k].Pin != null) Minimap.instance.RemovePin(BondPins[k].Pin); }
                catch { }
                BondPins.Remove(k);
            }
        }

        /// <summary>
        /// Removes every pin from the minimap when it exists, then empties the dictionary even if
        /// some removals failed.
        /// </summary>
        internal static void ClearBondPins()
        {
            foreach (KeyValuePair<long, BondPin> kv in BondPins)
            {
                try
                {
                    if (kv.Value.Pin != null && Minimap.instance != null)
                        Minimap.instance.RemovePin(kv.Value.Pin);
                }
                catch { }
            }
            BondPins.Clear();
        }

        /// <summary>
        /// Searches 8 m beyond the diablerie range. The same checks apply as for a player victim,
        /// except ClanWars protection. Returns false only when no torpid boss is found.
        /// </summary>
        private static bool TryStartBossDrain(Player self)
        {
            Character boss = VgBosses.FindTorpidBoss(self, VgConfig.Settings.DiablerieRange + 8f);
            if (boss == null) return false;
            if (!VgState.IsVampire(self))
            {
                Show(VgLang.T("$vg_msg_diablerie_need_generation"));
                return true;
            }
            if (_channelling || Time.time - _requestSentAt < 2f) return true;
            if (self.GetRightItem() != null || self.GetLeftItem() != null)
            {
                Show(VgLang.T("$vg_msg_diablerie_hands_empty"));
                return true;
            }
            _requestSentAt = Time.time;
            MarkDiablerieRequest();
            VgNet.ToServer("VG_BossDrainStart", VgNet.Pkg(boss.GetZDOID()));
            return true;
        }

        /// <summary>
        /// Seen holds the Time.time of the last OnBondPos for this id.
        /// </summary>
        private sealed class BondPin
        {
            public Minimap.PinData Pin;
            public float Seen;
        }

        /// <summary>
        /// Keyed by player id from OnBondPos.
        /// </summary>
        private static readonly Dictionary<long, BondPin> BondPins = new Dictionary<long, BondPin>();
        internal static readonly List<BondedVampire> BondList = new List<BondedVampire>();
        /// <summary>
        /// Reused by UpdateBondPins each frame to avoid allocating a new list.
        /// </summary>
        private static readonly List<long> StaleBondPins = new List<long>();

        /// <summary>
        /// -100 lets the first diablerie or drain request through the 2-second throttle.
        /// </summary>
        private static float _requestSentAt = -100f;

        // ---- conversione --------------------------------------------------

        private static readonly bool[] FreeSeat = new bool[4] { true, true, true, true };

        /// <summary>
        /// Two flags per entry of Contract24.VampireClans, filled by OnSeats.
        /// </summary>
        private static readonly bool[] FreeClanSeat = new bool[2 * Contract24.VampireClans.Length];

        /// <summary>
        /// Read by AfterConvert. OnConvertNow sets it only around its Convert call.
        /// </summary>
        internal static ConversionKind PendingKind = ConversionKind.Unknown;
        /// <summary>
        /// Sent by AfterConvert only when the kind is Bite.
        /// </summary>
        internal static ZDOID PendingSire = ZDOID.None;

        // ---- diablerie ----------------------------------------------------

        private static float _lastDiablerieResultAt = -100f;

        /// <summary>
        /// Clears the forsaken power on the local player, if there is one.
        /// </summary>
        internal static void OnEmbraced(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            VgBosses.ClearForsakenPower(p);
        }
    }
}
