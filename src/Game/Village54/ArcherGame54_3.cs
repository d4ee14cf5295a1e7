/*
 * Runs village archers that hold a recorded post. A Harmony prefix on BaseAI.UpdateAI calls Run;
 * while the archer stands on its post, Run stops its movement, sweeps nearby characters through
 * Pick and Archers54_3.Pick, turns toward the chosen one and fires a projectile through Fire. Off
 * the post, Run returns false so the base AI runs, and after OffPostSeconds without a target it
 * moves the archer back onto the post. Per-character State lives in a static dictionary, and place
 * keys are cached per ZDOID for ten seconds. Prefixes on Character.Damage and WearNTear.Damage use
 * ArcherOf to find hits from archers, and may cancel them through AllowHit and PieceDamageFactor.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Villages;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b4;

namespace ZaltaVel.Game.Village54
{
    // L54.3 - the village archers. Each one holds a recorded post. While it stands on that post, this code
    // replaces the base AI: it sweeps for targets, turns toward them and shoots arrows. Off the post the
    // base AI runs, and an archer that stays away for a while without a target is put back.
    internal static class ArcherGame54_3
    {
        /// <summary>
        /// ZDO keys are the stable hashes of these names. ArcherHash is read here by IsArcher, Run
        /// and ArcherOf.
        /// </summary>
        internal static readonly int ArcherHash = "vg_l543_archer".GetStableHashCode();
        private static readonly int PostHash = "vg_l543_post".GetStableHashCode();
        private static readonly int FacingHash = "vg_l543_facing".GetStableHashCode();
        private static readonly int FrameHash = "vg_l543_frame".GetStableHashCode();
        private static readonly int AreaMinHash = "vg_l543_area_min".GetStableHashCode();
        private static readonly int AreaMaxHash = "vg_l543_area_max".GetStableHashCode();
        private static readonly int TownHash = "vg_l543_town".GetStableHashCode();
        private static readonly int HitsHash = "vg_l543_hits".GetStableHashCode();
        private static readonly int NpcKindHash = "vg_npc_kind".GetStableHashCode();
        /// <summary>
        /// An archer is handled only while this int is 0, both in IsArcher and in Run.
        /// </summary>
        private static readonly int StateHash = "vs_state".GetStableHashCode();
        private static readonly int VsRaiderHash = "VS_Raider".GetStableHashCode();
        private static readonly int TraderHash = "VS_Trader".GetStableHashCode();
        /// <summary>
        /// Height above the feet used for the shot origin, the line-of-sight ray and the idle look
        /// point; also the tolerance for the on-post height test.
        /// </summary>
        internal const float Eye = 1.5f;
        internal const float ArrowSpeed = 45f;
        internal const float OffPostSeconds = 20f;

        // --- per character state ---
        private sealed class State
        {
            public float NextScan;
            public float NextShot;
            /// <summary>
            /// Counts how often the archer was moved back to its post; Run stops moving it once
            /// this reaches 3.
            /// </summary>
            public int Snaps;
            public Character Target;
            /// <summary>
            /// Trigger is the animator trigger found by PlayShot. TriggerKnown records that the
            /// probe already ran, so a null Trigger then means no matching trigger exists.
            /// </summary>
            public string Trigger;
            public bool TriggerKnown;
            /// <summary>
            /// -1 means no off-post time is being counted; otherwise it holds the Time.time when
            /// the archer was first seen off its post.
            /// </summary>
            public float OffSince = -1f;
        }

        /// <summary>
        /// Keyed by the character's Unity instance id. Clearing at more than 256 entries resets
        /// every archer's timers and snap count.
        /// </summary>
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        /// <summary>
        /// KeysById holds the place key per archer ZDO and KeysAt the time it was computed; both
        /// are written and cleared together.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> KeysById = new Dictionary<ZDOID, long>();
        private static readonly Dictionary<ZDOID, float> KeysAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Seen and SeenChars are parallel lists refilled on each sweep: index k in Seen describes
        /// SeenChars[k]. Both the line-of-sight callback and the index returned by Archers54_3.Pick
        /// depend on this.
        /// </summary>
        private static readonly List<ArcherTarget54_3> Seen = new List<ArcherTarget54_3>();
        private static readonly List<Character> SeenChars = new List<Character>();
        private static readonly List<float[]> Scratch = new List<float[]>();
        /// <summary>
        /// -1 means the raycast layer mask has not been resolved yet.
        /// </summary>
        private static int _mask = -1;
        /// <summary>
        /// Built from Places43b.SettlerPrefabs on the first Classify call and kept after that.
        /// </summary>
        private static HashSet<int> _settlerHashes;
        /// <summary>
        /// Makes the missing-arrow warning log once. Reset leaves it set.
        /// </summary>
        private static bool _warned;

        private static GameObject _arrow;
        private static ItemDrop.ItemData _arrowItem;
        /// <summary>
        /// -1 until Arrow resolves the projectile; 0 when the prefab has no Projectile component.
        /// </summary>
        private static float _arrowGravity = -1f;

        /// <summary>
        /// Clears per-archer state, the place-key cache and the arrow lookup. The layer mask, the
        /// settler hashes and the warning flag are kept.
        /// </summary>
        internal static void Reset()
        {
            States.Clear(); KeysById.Clear(); KeysAt.Clear();
            _arrow = null; _arrowItem = null;
            _arrowGravity = -1f;
        }

        internal static bool IsArcher(ZDO z)
        {
            return z != null && z.GetBool(ArcherHash, false) && z.GetInt(StateHash, 0) == 0;
        }

        // --- main tick; true = BaseAI.UpdateAI is skipped for this archer ---
        internal static bool Run(BaseAI ai, float dt)
        {
            if (!Config54_3.On || !SettlementsModule43.Active)
            {
                return false;
            }
            ZNetView nv = ai.m_nview;
            ZDO z = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            // Only the owner of the archer's ZDO steers it and shoots, so each archer is driven
            // from one peer.
            if (z == null || !z.GetBool(ArcherHash, false) || !nv.IsOwner())
            {
                return false;
            }
            if (z.GetInt(StateHash, 0) != 0)
            {
                return false;
            }
            Character me = ai.m_character;
            if (me == null || me.IsDead())
            {
                return false;
            }
            int key = me.GetInstanceID();
            State s;
            if (!States.TryGetValue(key, out s))
            {
                // The whole table is dropped rather than pruned; archers then start again from a
                // fresh State.
                if (States.Count > 256) { States.Clear(); }
                States[key] = s = new State();
            }
            float now = Time.time;

            // perch geometry: the post and the facing are this archer's own ZDO
            Vector3 post = z.GetVec3(PostHash, Vector3.zero);
            // A zero post means no post was recorded, so the base AI keeps control.
            if (post == Vector3.zero)
            {
                return false;
            }
            Vector3 at = me.transform.position;
            // On the post means within 2.5 m horizontally and feet less than Eye below the post.
            // With the post at y=10, feet at y=8.6 count and feet at y=8.4 do not. An offset of
            // (2, 1.5) has a squared length of 6.25 and still counts.
            bool onPost = new Vector2(at.x - post.x, at.z - post.z).sqrMagnitude <= 2.5f * 2.5f
                && at.y > post.y - Eye;
            if (!onPost)
            {
                if (s.OffSince < 0f) { s.OffSince = now; }
                // Needs 20 s off the post, fewer than 3 snaps so far, and no creature targeted by
                // the base AI.
                if (now - s.OffSince >= OffPostSeconds && s.Snaps < 3 && ai.GetTargetCreature() == null)
                {
                    // too long away from the post without a target: put the archer back on it
                    s.Snaps++;
                    // Restarting the clock means a further snap needs another full 20 s away.
                    s.OffSince = -1f;
                    // Placed 0.05 m above the post with its velocity zeroed, so the body does not
                    // keep its momentum after the move.
                    me.transform.position = post + Vector3.up * 0.05f;
                    if (me.m_body != null)
                    {
                        me.m_body.linearVelocity = Vector3.zero;
                    }
                }
                // Returns false even right after a snap, so the base AI still runs on this tick.
                return false;
            }
            // Being on the post resets the clock, so only a continuous absence leads to a snap.
            s.OffSince = -1f;

            // on the post: hold still and turn in place
            ai.StopMoving();

            // target sweep
            if (now >= s.NextScan)
            {
                // The sweep interval depends on the distance to the nearest player, which is
                // float.MaxValue when there are no players. A non-positive interval turns sweeping
                // off: the target is cleared, a retry follows in 5 s, and the base AI stays
                // skipped.
                float interval = Archers54_3.ScanInterval(NearestPlayer(at));
                if (interval <= 0f)
                {
                    s.Target = null;
                    s.NextScan = now + 5f;
                    return true;
                }
                s.NextScan = now + interval;
                s.Target = Pick(me, z, s, now);
            }
            Character t = s.Target;
            // A target picked earlier is dropped if it died or was disabled between sweeps.
            if (t != null && (t.IsDead() || !t.isActiveAndEnabled))
            {
                s.Target = t = null;
            }

            if (t == null)
            {
                // With no target, the archer faces its stored yaw, falling back to its current
                // one. It looks at a point 10 m ahead at eye height; a facing of 90 gives a point
                // 10 m along +x.
                float facing = z.GetFloat(FacingHash, me.transform.eulerAngles.y);
                ai.LookAt(at + Quaternion.Euler(0f, facing, 0f) * Vector3.forward * 10f
                    + Vector3.up * Eye);
                return true;
            }
            Vector3 aim = t.GetCenterPoint();
            ai.LookAt(aim);

            // Shoots only once the shot cooldown has passed and the aim is within the IsLookingAt
            // tolerance of 15.
            if (now >= s.NextShot && ai.IsLookingAt(aim, 15f, false))
            {
                // the small re-check right before the shot: a changed pick is turned to first
                Character t2 = Pick(me, z, s, now);
                // If a fresh pick differs, possibly null, the shot is held back and NextShot is
                // left alone. The archer turns to the new target and can fire as soon as it faces
                // it.
                if (t2 != t)
                {
                    s.Target = t2;
                    return true;
                }
                // The cooldown is set before Fire, so a shot that fails inside Fire still waits
                // ShotSeconds.
                s.NextShot = now + Config54_3.ShotSeconds;
                Fire(me, s, aim);
            }
            return true;
        }

        /// <summary>
        /// Straight-line distance to the closest player, or float.MaxValue when there are none.
        /// </summary>
        private static float NearestPlayer(Vector3 at)
        {
            float best = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null)
                {
                    best = Math.Min(best, Vector3.Distance(p.transform.position, at));
                }
            }
            return best;
        }

        // the place this archer guards, cached per archer for 10 s
        private static long KeyOf(ZDO zdo, Vector3 post)
        {
            ZDOID id = zdo.m_uid;
            float now = Time.time;
            long key;
            float at;
            if (KeysById.TryGetValue(id, out key) && KeysAt.TryGetValue(id, out at) && now - at < 10f)
            {
                return key;
            }
            key = 0L;
            try
            {
                if (zdo.GetBool(TownHash, false))
                {
                    Vector3 frame = zdo.GetVec3(FrameHash, Vector3.zero);
                    key = VvInterop.StoneAt(new Vector3(frame.x, post.y, frame.z))?.Key ?? 0L;
                }
                else
                {
                    Vector3 center;
                    key = Reveals44.PlaceKeyAt(post, out center);
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Archers: place key: " + ex.Message); }
            if (KeysById.Count > 256)
            {
                KeysById.Clear();
                KeysAt.Clear();
            }
            KeysById[id] = key;
            KeysAt[id] = now;
            return key;
        }

        /// <summary>
        /// The first matching rule wins, in this order: the ZDO's npc kind tag, then players,
        /// settler and trader prefabs, the raider prefab, villagers, tamed creatures, and finally
        /// faction. So a tamed character tagged as a raider is a Raider. The revealed flag is set
        /// only for vampire players.
        /// </summary>
        internal static ArcherKind54_3 Classify(Character c, long placeKey, out bool revealed)
        {
            revealed = false;
            ZNetView nv = c.m_nview;
            ZDO z = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            // A character without a valid ZDO is always Other.
            if (z == null)
            {
                return ArcherKind54_3.Other;
            }
            string kind = z.GetString(NpcKindHash, "");
            if (kind.Length > 0)
            {
                kind = RaidRules.NormalizeKind(kind);
                if (kind == "raiders")
                {
                    return ArcherKind54_3.Raider;
                }
                if (kind == "hunters")
                {
                    return ArcherKind54_3.Hunter;
                }
            }
            if (c is Player p)
            {
                if (!VgState.IsVampire(p))
                {
                    return ArcherKind54_3.Mortal;
                }
                revealed = placeKey != 0L && VillageClient.IsRevealedTo(p, placeKey);
                return ArcherKind54_3.Vampire;
            }
            int prefab = z.GetPrefab();
            if (_settlerHashes == null)
            {
                _settlerHashes = new HashSet<int>();
                foreach (string name in Places43b.SettlerPrefabs)
                {
                    _settlerHashes.Add(name.GetStableHashCode());
                }
            }
            if (_settlerHashes.Contains(prefab) || prefab == TraderHash)
            {
                return ArcherKind54_3.Settler;
            }
            if (prefab == VsRaiderHash)
            {
                return ArcherKind54_3.Raider;
            }
            if (VvInterop.IsVillager(c))
            {
                return ArcherKind54_3.Villager;
            }
            if (c.IsTamed())
            {
                return ArcherKind54_3.Tame;
            }
            Character.Faction faction = c.m_faction;
            if (faction == Character.Faction.AnimalsVeg)
            {
                return ArcherKind54_3.Animal;
            }
            // Relies on the faction enum order: every value from ForestMonsters through
            // MistlandsMonsters counts as Monster.
            if (faction >= Character.Faction.ForestMonsters && faction <= Character.Faction.MistlandsMonsters)
            {
                return ArcherKind54_3.Monster;
            }
            return ArcherKind54_3.Other;
        }

        // --- the target sweep ---
        private static Character Pick(Character self, ZDO zdo, State st, float now)
        {
            Vector3 post = zdo.GetVec3(PostHash, Vector3.zero);
            long key = KeyOf(zdo, post);
            Vector3 frame = zdo.GetVec3(FrameHash, Vector3.zero);
            Vector3 amin = zdo.GetVec3(AreaMinHash, Vector3.zero);
            Vector3 amax = zdo.GetVec3(AreaMaxHash, Vector3.zero);
            // The guarded area is the x/z rectangle between the stored minimum and maximum
            // corners.
            KitRect area = new KitRect(amin.x, amin.z, amax.x, amax.z);

            float range = Config54_3.Range;
            Vector3 me = self.transform.position;
            Seen.Clear();
            SeenChars.Clear();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == self || c.IsDead())
                {
                    continue;
                }
                Vector3 cp = c.transform.position;
                // The 5 m margin keeps characters just outside the range in the list; the exact
                // range test is left to Archers54_3.Pick.
                if ((cp - me).sqrMagnitude > (range + 5f) * (range + 5f))
                {
                    continue;
                }
                ArcherKind54_3 kind = Classify(c, key, out bool revealed);
                float height = c.GetCenterPoint().y - cp.y;
                Seen.Add(new ArcherTarget54_3 { Kind = kind, Revealed = revealed, X = cp.x, Y = cp.y, Z = cp.z, AimHeight = height });
                SeenChars.Add(c);
            }
            if (Seen.Count == 0)
            {
                return null;
            }
            // line of sight from the eye, blocked by world geometry and pieces; resolved once
            if (_mask < 0)
            {
                // Resolved on the first sweep and kept for every later one.
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            Vector3 eye = me + Vector3.up * Eye;
            int pick = Archers54_3.Pick(me.x, me.y, me.z, Eye, Seen, range,
                frame.x, frame.z, frame.y, area, k =>
                {
                    Character c = SeenChars[k];
                    Vector3 dir = c.GetCenterPoint() - eye;
                    float len = dir.magnitude;
                    // A target closer than 0.5 m counts as visible. The ray stops 0.5 m short of
                    // the target's center, so colliders right at the target do not block the line.
                    return len < 0.5f || !Physics.Raycast(eye, dir / len, len - 0.5f, _mask);
                }, Scratch);
            // A negative index means no character qualified.
            return pick < 0 ? null : SeenChars[pick];
        }

        // --- the arrow flight ---
        // The wooden arrow projectile: taken from the "ArrowWood" item, or else from the Bow item's attack.
        private static bool Arrow()
        {
            // Once found, the projectile is reused. While it is missing, each shot tries the
            // lookup again.
            if (_arrow != null)
            {
                return true;
            }
            try
            {
                ObjectDB db = ObjectDB.instance;
                GameObject item = db != null ? db.GetItemPrefab("ArrowWood") : null;
                GameObject bow = db != null ? db.GetItemPrefab("Bow") : null;
                _arrowItem = item != null ? item.GetComponent<ItemDrop>()?.m_itemData : null;
                _arrow = _arrowItem?.m_shared?.m_attack?.m_attackProjectile;
                if (_arrow == null)
                {
                    _arrow = bow != null ? bow.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
                }
                Projectile p = _arrow != null ? _arrow.GetComponent<Projectile>() : null;
                // Gravity is passed to Archers54_3.Aim, so the launch direction accounts for the
                // projectile's drop.
                _arrowGravity = p != null ? p.m_gravity : 0f;
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Archers: arrow: " + ex.Message); }
            if (_arrow == null && !_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Village archers: no arrow projectile found (ArrowWood / Bow); the archers do not shoot.");
            }
            return _arrow != null;
        }

        private static void Fire(Character ch, State st, Vector3 aim)
        {
            if (!Arrow())
            {
                return;
            }
            try
            {
                // The arrow starts at eye height, 0.4 m in front of the archer.
                Vector3 from = ch.transform.position + Vector3.up * Eye + ch.transform.forward * 0.4f;
                PieceVec dir = Archers54_3.Aim(from.x, from.y, from.z, aim.x, aim.y, aim.z, ArrowSpeed, _arrowGravity);
                Vector3 flight = new Vector3(dir.X, dir.Y, dir.Z);
                GameObject go = UnityEngine.Object.Instantiate(_arrow, from, Quaternion.LookRotation(flight));
                HitData hd = new HitData();
                hd.m_damage.m_pierce = Config54_3.Damage;
                hd.m_pushForce = 2f;
                hd.m_skill = Skills.SkillType.Bows;
                hd.m_blockable = true;
                hd.m_dodgeable = true;
                // The hit carries the archer as attacker; ArcherOf later reads hit.m_attacker to
                // recognise archer hits in the damage prefixes.
                hd.SetAttacker(ch);
                ItemDrop.ItemData weapon = (ch as Humanoid)?.GetCurrentWeapon();
                // The velocity is the aimed direction times ArrowSpeed; the archer's current
                // weapon is passed, and may be null.
                go.GetComponent<IProjectile>()?.Setup(ch, flight * ArrowSpeed, 10f, hd, weapon, _arrowItem);
                // The projectile is removed after the time needed to cover the range plus 5 s; a
                // range of 45 gives 6 s.
                UnityEngine.Object.Destroy(go, (Config54_3.Range / ArrowSpeed) + 5f);
                PlayShot(ch, st, weapon);
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Archers: shot: " + ex.Message); }
        }

        // the bow animation, probed once per archer instead of per shot: the weapon's own attack
        // animation trigger when the animator has it, nothing when it does not
        private static void PlayShot(Character ch, State st, ItemDrop.ItemData weapon)
        {
            if (!st.TriggerKnown)
            {
                st.TriggerKnown = true;
                string anim = weapon?.m_shared?.m_attack?.m_attackAnimation;
                Animator a = ch.GetComponentInChildren<Animator>();
                if (!string.IsNullOrEmpty(anim) && a != null)
                {
                    foreach (AnimatorControllerParameter x in a.parameters)
                    {
                        if (x.type == AnimatorControllerParameterType.Trigger && x.name == anim) { st.Trigger = anim; break; }
                    }
                }
            }
            if (st.Trigger != null)
            {
                ch.m_zanim?.SetTrigger(st.Trigger);
            }
        }

        // --- hits: the archer's ZDO behind a hit, or null when the attacker is no archer ---
        internal static ZDO ArcherOf(HitData hit)
        {
            if (hit == null || hit.m_attacker.IsNone() || ZDOMan.instance == null)
            {
                return null;
            }
            ZDO z = ZDOMan.instance.GetZDO(hit.m_attacker);
            if (z == null || !z.GetBool(ArcherHash, false))
            {
                return null;
            }
            return z;
        }

        /// <summary>
        /// Hits not from an archer pass. Otherwise the victim is classified against the archer's
        /// own place key, and the hit is cancelled when Archers54_3.DamageFactor for that kind is
        /// zero or below.
        /// </summary>
        internal static bool AllowHit(Character victim, HitData hit)
        {
            ZDO az = ArcherOf(hit);
            if (az == null || victim == null)
            {
                return true;
            }
            long ka = KeyOf(az, az.GetVec3(PostHash, Vector3.zero));
            ArcherKind54_3 kind = Classify(victim, ka, out bool revealed);
            if (Archers54_3.DamageFactor(kind, revealed) <= 0f)
            {
                return false;
            }
            // Raider hits are counted on the archer's ZDO, and only on the peer that owns it.
            if (kind == ArcherKind54_3.Raider && az.IsOwner())
            {
                az.Set(HitsHash, az.GetInt(HitsHash, 0) + 1, false);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    internal static class ArcherAIPatch54_3
    {
        /// <summary>
        /// Returning false skips UpdateAI and reports false as its result. If Run throws, the base
        /// AI runs as usual.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float dt, ref bool __result)
        {
            try
            {
                if (!ArcherGame54_3.Run(__instance, dt))
                {
                    return true;
                }
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Archers AI: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class ArcherHitPatch54_3
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                // A false result cancels the damage to the character; any exception lets the hit
                // through.
                return ArcherGame54_3.AllowHit(__instance, hit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Archers hit: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class ArcherPiecePatch54_3
    {
        private static bool Prefix(HitData hit)
        {
            try
            {
                // Hits on pieces pass unless they come from an archer while PieceDamageFactor is
                // zero or below.
                return ArcherGame54_3.ArcherOf(hit) == null || Archers54_3.PieceDamageFactor() > 0f;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Archers piece hit: " + ex.Message);
                return true;
            }
        }
    }
}
