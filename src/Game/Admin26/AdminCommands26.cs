using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Hud;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Admin26; // P26: the server actions behind the /vg admin commands

/// <summary>The client half of the /vg admin commands (P26): each handler runs on the
/// badge-holder's client, where the player and the vampire controller live.</summary>
internal static class AdminClient26
{
    /// <summary>Spawn the asked boss ten metres ahead of the badge-holder, facing them.</summary>
    internal static void OnBossSpawn(long sender, ZPackage pkg)
    {
        // The reads must follow the order the sender wrote them: prefab name, torpor flag,
        // seconds.
        var prefab = pkg.ReadString();
        var torpor = pkg.ReadBool();
        var torporSeconds = pkg.ReadSingle();
        var p = Player.m_localPlayer;
        var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (p == null || go == null)
        {
            Plugin.Log.LogWarning($"vg boss: {prefab} not spawned (no local player or no prefab).");
            return;
        }
        // The view is flattened so that looking up or down doesn't tilt the spawn point. Looking
        // straight up or down leaves a vector under 0.1 m long, so world forward is used instead.
        var forward = p.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
        {
            forward = Vector3.forward;
        }
        forward.Normalize();
        var at = p.transform.position + (forward * 10f);
        // The floor under the spawn point; BossSpawnY falls back on the player's height.
        var playerY = p.transform.position.y;
        var floorY = 0f;
        var hasFloor = ZoneSystem.instance != null
            && ZoneSystem.instance.FindFloor(new Vector3(at.x, (playerY + 3f) - 1f, at.z), out floorY);
        at.y = AdminTools26.BossSpawnY(playerY, hasFloor, floorY);
        // Looking along -forward turns the boss to face the player.
        var instance = UnityEngine.Object.Instantiate(go, at, Quaternion.LookRotation(-forward));
        if (torpor)
        {
            var zn = instance.GetComponent<ZNetView>();
            var zdo = zn != null && zn.IsValid() ? zn.GetZDO() : null;
            // The deadline is in ticks: 30 s adds 30 × 10,000,000 = 300,000,000. With no valid ZDO
            // the deadline is not set, but the health hold is still added.
            zdo?.Set("vg_boss_torpor_until", VgState.NowTicks() + (long)(torporSeconds * TimeSpan.TicksPerSecond));
            instance.AddComponent<AdminTorpor26>();
        }
        Plugin.Log.LogInfo($"vg boss: spawned {prefab} at ({at.x:0},{at.y:0},{at.z:0}){(torpor ? $", in torpor for {torporSeconds:0} s" : "")}.");
    }

    /// <summary>Teleport the badge-holder; a little above the floor, so they never land
    /// inside a slope.</summary>
    internal static void OnTeleport(long sender, ZPackage pkg)
    {
        var to = pkg.ReadVector3();
        var p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        p.TeleportTo(to + (Vector3.up * 2f), p.transform.rotation, true);
        Plugin.Log.LogInfo($"vg tp: teleporting to ({to.x:0},{to.y:0},{to.z:0}).");
    }

    /// <summary>The unlock-testing kit: add up to 200 item stacks to the badge-holder's
    /// inventory through the game's own CanAddItem/AddItem. What will not fit is dropped at
    /// their feet rather than lost. A prefab that isn't an item on THIS client is skipped.</summary>
    internal static void OnGiveItems(long sender, ZPackage pkg)
    {
        // A negative count gives no stacks, and a count over 200 reads only the first 200.
        var count = Math.Max(0, Math.Min(pkg.ReadInt(), 200));
        var p = Player.m_localPlayer;
        var inv = p != null ? p.GetInventory() : null;
        var added = 0;
        var dropped = 0;
        for (var i = 0; i < count; i++)
        {
            // Both reads happen before any skip, so the entries after this one stay aligned.
            // Moving a read below a continue would misread every entry that follows.
            var prefab = pkg.ReadString();
            var amount = Math.Max(1, Math.Min(pkg.ReadInt(), 999));
            if (inv == null || ObjectDB.instance == null)
            {
                continue;
            }
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null)
            {
                Plugin.Log.LogWarning($"vg testkit: no item prefab {prefab} on this client.");
                continue;
            }
            try
            {
                // inv is non-null only when p is, so p! holds here.
                if (inv.CanAddItem(go, amount)
                    && inv.AddItem(prefab, amount, 1, 0, p!.GetPlayerID(), p.GetPlayerName(), new Vector2i(-1, -1), false, false, false) != null)
                {
                    added++;
                }
                else
                {
                    // Reached when the inventory can't take the stack or AddItem returns null.
                    Drop(go, amount, p!);
                    dropped++;
                }
            }
            catch (Exception e)
            {
                // A stack that throws counts as neither added nor dropped.
                Plugin.Log.LogWarning($"vg testkit: {prefab} not given: {e.Message}");
            }
        }
        Plugin.Log.LogInfo($"vg testkit: {added} stacks added to the inventory, {dropped} dropped at the player's feet.");
    }

    /// <summary>One fresh world item per stack, at the player's feet. Stacks are split by
    /// the item's own max stack size.</summary>
    internal static void Drop(GameObject prefab, int amount, Player p)
    {
        var shared = prefab.GetComponent<ItemDrop>();
        var maxStack = shared != null && shared.m_itemData?.m_shared != null
            ? Math.Max(1, shared.m_itemData.m_shared.m_maxStackSize)
            : 1;
        // For example, 250 items with a max stack of 100 make drops of 100, 100 and 50. Without an
        // ItemDrop each drop holds one item.
        while (amount > 0)
        {
            var take = Math.Min(amount, maxStack);
            amount -= take;
            // Each drop appears 1 m ahead of the player and 1 m above them.
            var drop = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.SetStack(take);
            }
        }
    }

    /// <summary>Sets the badge-holder's blood to the asked percent. The result (or its
    /// reason) goes back to the server (P26).</summary>
    internal static void OnBloodSet(long sender, ZPackage pkg)
    {
        var requested = pkg.ReadSingle();
        var who = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?";
        string result;
        try
        {
            result = SetBlood(who, AdminPanel29.BloodAmount(requested, VzReader.Capacity(VzReader.Controller())));
        }
        catch (Exception e)
        {
            // A throw becomes failure text, so the server still gets a reply.
            result = VgLang.T("$vg_cmd_s5_blood_failed", who, e.GetBaseException().Message);
        }
        Plugin.Log.LogInfo($"vg blood: {VgText.Resolve(result)}");
        VgNet.ToServer(Ids26S5.RpcBloodResult, VgNet.Pkg(result));
    }

    /// <summary>Moves the vampire controller's blood towards the asked value and returns
    /// the notice text describing the outcome.</summary>
    internal static string SetBlood(string who, float requested)
    {
        var c = VzReader.Controller();
        if (c == null)
        {
            return VgLang.T("$vg_cmd_s5_blood_no_vampirizm", who);
        }
        if (!VzReader.IsActiveVampire(c))
        {
            return VgLang.T("$vg_cmd_s5_blood_not_active", who);
        }
        var before = VzReader.Blood(c);
        var capacity = VzReader.Capacity(c);
        // A negative reading counts as unreadable, and nothing is changed.
        if (before < 0f)
        {
            return VgLang.T("$vg_cmd_s5_blood_unreadable", who);
        }
        var plan = AdminTools26.PlanBlood(requested, before, capacity);
        var clamped = plan.Clamped ? VgLang.T("$vg_cmd_s5_blood_clamped", requested.ToString("0.#", CultureInfo.InvariantCulture)) : "";
        if (plan.Method != null)
        {
            // Looked up by name on the controller's own type, with a single float parameter.
            var m = HarmonyLib.AccessTools.Method(c.GetType(), plan.Method, new[] { typeof(float) });
            if (m == null)
            {
                return VgLang.T("$vg_cmd_s5_blood_no_method", who, plan.Method);
            }
            // The method name sets the direction; the argument is always the size of the change,
            // never negative.
            m.Invoke(c, new object[] { Math.Abs(plan.Delta) });
        }
        var after = VzReader.Blood(c);
        // Success is judged from a fresh reading, not from the call returning.
        if (!AdminTools26.BloodApplied(plan, after))
        {
            return VgLang.T("$vg_cmd_s5_blood_unchanged", who, Num(after), Num(plan.Target));
        }
        // The clamp note is empty unless the request was clamped.
        return LangParts.Concat(VgLang.T("$vg_cmd_s5_blood_set", who, Num(before), Num(after), Num(capacity)), clamped);
    }

    /// <summary>
    /// Uses the invariant culture and at most one decimal: 12.34 gives "12.3" and 5 gives "5".
    /// </summary>
    private static string Num(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>Holds a just-spawned boss at no more than 1 health for its first seconds
/// (P26), then removes itself.</summary>
internal sealed class AdminTorpor26 : MonoBehaviour
{
    private const float HoldSeconds = 3f;
    private Character? _c;
    private float _start;

    private void Awake()
    {
        _c = GetComponent<Character>();
        _start = Time.time;
    }

    private void Update()
    {
        // The hold ends once there is no character or it has died.
        if (_c == null || _c.IsDead())
        {
            Destroy(this);
            return;
        }
        // Applied every frame, so nothing lifts health above 1 while the hold lasts.
        if (_c.GetHealth() > 1f)
        {
            _c.SetHealth(1f);
        }
        // After 3 s the component removes itself, and health is not raised back.
        if (Time.time - _start > HoldSeconds)
        {
            Destroy(this);
        }
    }
}
