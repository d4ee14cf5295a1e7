/*
 * Implements two vampire powers and wires them into the game. The Blood Gift is a round trip:
 * ClientUpdate checks the key and local blood, picks a target and sends VG_BloodGift; OnRequest on
 * the server checks caster and target, starts a per-player cooldown in ReadyAt and replies;
 * OnReply then spends the blood locally and heals the recipient. The Grave brew is a craftable
 * item cloned from a vanilla mead; a ConsumeItem postfix heals a vampire who drinks it or poisons
 * a mortal. Powers24Module installs both, registers the RPCs and forwards updates and resets.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Core;
using ZaltaVel.Game.Downed;
using ZaltaVel.Game.Holy;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Powers24;

internal static class BloodGift24
{
    /// <summary>
    /// Passed to PickGiftTarget as the angle limit, in degrees, matching the Vector3.Angle values
    /// computed in PickTarget.
    /// </summary>
    const float MaxAngle = 45f;
    /// <summary>
    /// Reused between calls: Candidates holds the rule-side data for each player and
    /// CandidatePlayers the Player at the same index, so a chosen Id maps straight back to a
    /// Player.
    /// </summary>
    static readonly List<Paths24Rules.GiftCandidate> Candidates = new List<Paths24Rules.GiftCandidate>();
    static readonly List<Player> CandidatePlayers = new List<Player>();
    /// <summary>
    /// Server side: per caster player id, the realtimeSinceStartup time given to CheckGift as the
    /// cooldown end; cleared by Reset and per player by ResetCooldown.
    /// </summary>
    static readonly Dictionary<long, double> ReadyAt = new Dictionary<long, double>();
    /// <summary>
    /// Client side: Time.time until which new requests are suppressed; set when a request goes out
    /// and cleared by any reply.
    /// </summary>
    static float _pendingUntil;

    internal static void RegisterButton()
    {
        InputManager.Instance.AddButton("evvetia.pridalio.zaltavel", new ButtonConfig
        {
            Name = "VgBloodGift",
            Config = VgConfig24B.BloodGiftKey,
            ActiveInGUI = false,
            ActiveInCustomGUI = false
        });
    }

    /// <summary>
    /// Called for the local player; the early guards return silently, while the blood and target
    /// checks show a message. The blood test here only screens the request, because the real spend
    /// waits for the server's answer in OnReply.
    /// </summary>
    internal static void ClientUpdate(Player p)
    {
        if (p == null || !VgInput.Pressed("VgBloodGift") || VgConfig24B.BloodGiftEnabled == null || !VgConfig24B.BloodGiftEnabled.Value || !VgState.IsVampire(p) || p.IsDead())
        {
            return;
        }

        if (VgClient.ActionsBlocked || Time.time < _pendingUntil)
        {
            return;
        }

        VampireController controller = VampireController.Local;
        float cost = VgConfig24B.BloodGiftCost.Value;
        if (controller == null || !controller.IsActiveVampire || controller.State.Blood < cost)
        {
            VgClient.Show(VgLang.T("$vg_msg_ability_no_blood"));
            return;
        }

        Player target = PickTarget(p);
        if (target == null)
        {
            VgClient.Show(VgLang.T("$vg_msg_bloodgift_no_target"));
            return;
        }

        // Wait up to two seconds for the server's reply before another request.
        _pendingUntil = Time.time + 2f;
        VgNet.ToServer("VG_BloodGift", VgNet.Pkg(target.GetZDOID()));
    }

    /// <summary>
    /// Collects every living player other than the caster, with distance from the caster's eye and
    /// angle from the camera's forward direction; the player under the crosshair is passed as the
    /// preferred id.
    /// </summary>
    static Player PickTarget(Player p)
    {
        Candidates.Clear();
        CandidatePlayers.Clear();
        // Without a game camera the player's own transform supplies the forward direction.
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
        Player crosshair = p.GetHoverCreature() as Player;
        int selectedId = -1;
        foreach (Player candidate in Player.GetAllPlayers())
        {
            if (candidate == null || candidate == p || candidate.IsDead())
            {
                continue;
            }

            Vector3 delta = candidate.GetCenterPoint() - p.GetEyePoint();
            CandidatePlayers.Add(candidate);
            // The id is the index of the candidate just added to CandidatePlayers, so both lists
            // stay aligned.
            int id = CandidatePlayers.Count - 1;
            if (candidate == crosshair)
            {
                selectedId = id;
            }

            Candidates.Add(new Paths24Rules.GiftCandidate
            {
                Id = id,
                Distance = delta.magnitude,
                Angle = Vector3.Angle(eye.forward, delta),
                Vampire = VgState.IsVampire(candidate)
            });
        }

        int chosen = Paths24Rules.PickGiftTarget(Candidates, selectedId, VgConfig24B.BloodGiftRange.Value, MaxAngle);
        // The bounds check turns a negative or out-of-range result, such as -1, into no target.
        return chosen >= 0 && chosen < CandidatePlayers.Count ? CandidatePlayers[chosen] : null;
    }

    /// <summary>
    /// Reads the fields in the order OnRequest packs them: ok, text, target, heal, cost. Clearing
    /// _pendingUntil first lets the player send a new request at once, whether the gift succeeded
    /// or not.
    /// </summary>
    internal static void OnReply(long sender, ZPackage pkg)
    {
        bool ok = pkg.ReadBool();
        string msg = pkg.ReadString();
        ZDOID target = pkg.ReadZDOID();
        float heal = pkg.ReadSingle();
        float cost = pkg.ReadSingle();
        _pendingUntil = 0f;

        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        if (!ok)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                VgClient.Show(msg);
            }
            return;
        }

        // The blood is spent locally only after the server confirmed the gift.
        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
        Character recipient = instance != null ? instance.GetComponent<Character>() : null;
        // The recipient must be loaded on this client and still alive; otherwise the gift is
        // dropped before any blood is spent.
        if (recipient == null || recipient.IsDead())
        {
            VgClient.Show(VgLang.T("$vg_msg_bloodgift_no_target"));
            return;
        }

        VampireController local = VampireController.Local;
        // A zero or negative cost skips SpendBlood and the heal still happens; a failed spend
        // shows the no-blood message and heals nothing.
        if (local == null || !local.IsActiveVampire || (cost > 0f && !local.SpendBlood(cost)))
        {
            VgClient.Show(VgLang.T("$vg_msg_ability_no_blood"));
            return;
        }

        HealOutcome outcome = HealApi.Heal(p, recipient, heal, false, true);
        Plugin.Log.LogInfo("Blood Gift: " + cost + " blood for " + heal + " health on " + recipient.GetHoverName() + " (" + outcome + ").");
        if (!string.IsNullOrEmpty(msg))
        {
            VgClient.Show(msg);
        }
    }

    /// <summary>
    /// Server handler. The caster is found by matching the sender against online entries and the
    /// recipient by its ZDO id; an unknown caster gets no reply. Every other outcome, failures
    /// included, is answered with VG_BloodGiftReply.
    /// </summary>
    internal static void OnRequest(long sender, ZPackage pkg)
    {
        ZDOID targetUid = pkg.ReadZDOID();
        GenerationRegister register = VgServer.RegisterForModules;
        if (register == null)
        {
            return;
        }

        VgServer.ModuleOnline caster = null;
        VgServer.ModuleOnline recipient = null;
        foreach (VgServer.ModuleOnline candidate in VgServer.OnlineForModules())
        {
            if (candidate.Uid == sender)
            {
                caster = candidate;
            }
            if (candidate.Zdo != null && candidate.Zdo.m_uid == targetUid)
            {
                recipient = candidate;
            }
        }
        if (caster == null || caster.Zdo == null)
        {
            return;
        }

        PlayerRecord record = register.Get(caster.PlayerId);
        PlayerRecord recipientRecord = recipient != null ? register.Get(recipient.PlayerId) : null;
        bool enabled = VgConfig24B.BloodGiftEnabled.Value;
        bool incapacitated = VgState.IsTorpid(caster.Zdo) || VgState.IsStaked(caster.Zdo) || DownedModule.IsDowned(caster.Zdo);
        // A missing recipient gets float.MaxValue as its distance, so the range check fails.
        float distance = recipient != null && recipient.Zdo != null ? Vector3.Distance(caster.Zdo.GetPosition(), recipient.Zdo.GetPosition()) : float.MaxValue;
        double now = Time.realtimeSinceStartupAsDouble;
        // TryGetValue leaves readyAt at 0 for a caster with no stored cooldown.
        double readyAt; ReadyAt.TryGetValue(caster.PlayerId, out readyAt);
        // With the feature off CheckGift is skipped; NotVampire only marks the failure, and the
        // message below uses the disabled token instead.
        GiftChoice choice = !enabled ? GiftChoice.NotVampire : Paths24Rules.CheckGift(
            record != null && record.IsVampire && VgState.VampirizmVampire(caster.Zdo),
            incapacitated,
            recipient != null,
            recipientRecord != null && recipientRecord.IsVampire && VgState.VampirizmVampire(recipient.Zdo),
            recipient != null && recipient.Uid == caster.Uid,
            distance,
            VgConfig24B.BloodGiftRange.Value,
            now,
            readyAt);

        float heal = VgConfig24B.BloodGiftHeal.Value;
        float cost = VgConfig24B.BloodGiftCost.Value;
        string text;
        if (choice == GiftChoice.Ok)
        {
            // Only a successful gift starts the cooldown: for example, now 120.0 with a 60-second
            // setting gives readyAt 180.0.
            ReadyAt[caster.PlayerId] = now + VgConfig24B.BloodGiftCooldownSeconds.Value;
            text = VgLang.T(Paths24Rules.GiftToken(choice), recipientRecord.Name);
            VgServer.LogForModules(string.Join("\t", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), "blood_gift", record.Name + "(" + record.PlayerId + ")", recipientRecord.Name + "(" + recipientRecord.PlayerId + ")", cost + "/" + heal));
        }
        else if (choice == GiftChoice.Cooldown)
        {
            // The remaining wait is rounded up: readyAt 180.0 and now 172.3 leave 7.7, shown as 8.
            text = VgLang.T(Paths24Rules.GiftToken(choice), Math.Ceiling(readyAt - now).ToString("0"));
        }
        else
        {
            text = VgLang.T(!enabled ? "$vg_msg_bloodgift_disabled" : Paths24Rules.GiftToken(choice));
        }

        // Target id, heal and cost are echoed so the client applies the server's configured
        // amounts.
        VgNet.ToPeer(sender, "VG_BloodGiftReply", VgNet.Pkg(choice == GiftChoice.Ok, text, targetUid, heal, cost));
    }

    internal static void Reset()
    {
        _pendingUntil = 0f;
        ReadyAt.Clear();
    }

    /// <summary>
    /// Drops a player's cooldown and returns the seconds that were left, never negative, or 0 if
    /// none was stored; readyAt 180 at time 150 returns 30.
    /// </summary>
    internal static double ResetCooldown(long playerId)
    {
        double readyAt;
        if (!ReadyAt.TryGetValue(playerId, out readyAt))
        {
            return 0.0;
        }
        ReadyAt.Remove(playerId);
        return Math.Max(0.0, readyAt - Time.realtimeSinceStartupAsDouble);
    }
}

/// <summary>
/// Creates the Grave brew item, keeps its recipe in step with the config and applies its effect
/// when it is drunk.
/// </summary>
internal static class GraveBrew24
{
    /// <summary>
    /// Tried in order; the first mead prefab found becomes the clone's source.
    /// </summary>
    static readonly string[] SourceCandidates = { "MeadHealthMinor", "MeadTasty" };
    static bool _registered;

    internal static void Install()
    {
        // The item is built once vanilla prefabs exist, and the recipe is re-applied after item
        // registration and whenever the recipe setting changes.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        ItemManager.OnItemsRegistered += ApplyRecipe;
        VgConfig24B.RecipesChanged += ApplyRecipe;
    }

    internal static bool Is(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "VG_GraveBrew";
    }

    /// <summary>
    /// The flag and the unsubscribe keep a repeated OnVanillaPrefabsAvailable from registering the
    /// item twice. Any failure is logged and leaves the item unregistered.
    /// </summary>
    static void Register()
    {
        if (_registered)
        {
            return;
        }
        _registered = true;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;

        try
        {
            string source = Array.Find(SourceCandidates, n => PrefabManager.Instance.GetPrefab(n) != null);
            if (source == null)
            {
                throw new Exception("no source mead among " + string.Join("/", SourceCandidates));
            }

            ItemConfig config = new ItemConfig
            {
                Name = "$vg_item_gravebrew",
                Description = "$vg_item_gravebrew_desc",
                CraftingStation = "VG_BloodForge",
                Requirements = VgItems.ParseRequirements(VgConfig24B.GraveBrewRecipe.Value)
            };
            CustomItem item = new CustomItem("VG_GraveBrew", source, config);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // Removing the mead's status effect and food values leaves the brew with no effect of
            // its own; Drunk supplies it through the consume postfix.
            shared.m_consumeStatusEffect = null;
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;
            VgRegister.AddItem(item, source);
            Plugin.Log.LogInfo("Grave brew registered (VG_GraveBrew <- " + source + "), crafted at the Blood forge.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not create the Grave brew: " + e.Message);
        }
    }

    /// <summary>
    /// Pushes the configured recipe string onto the recipe by name; a failure only logs a warning.
    /// </summary>
    static void ApplyRecipe()
    {
        try
        {
            VgItems.SetRecipeByName("Recipe_VG_GraveBrew", VgConfig24B.GraveBrewRecipe.Value);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Grave brew recipe not applied: " + e.Message);
        }
    }

    /// <summary>
    /// Paths24Rules picks the outcome from vampire status; a poison setting of zero or less skips
    /// the damage but still shows the mortal message.
    /// </summary>
    internal static void Drunk(Player p)
    {
        bool vampire = VgState.IsVampire(p);
        if (Paths24Rules.GraveBrew(vampire) == GraveBrewOutcome.Heal)
        {
            HealApi.Heal(p, p, VgConfig24B.GraveBrewVampireHeal.Value, false, true);
            VgClient.Show(VgLang.T("$vg_msg_gravebrew_vampire"));
        }
        else
        {
            float poison = VgConfig24B.GraveBrewMortalPoison.Value;
            if (poison > 0f)
            {
                // The hit carries only poison damage, placed at the player's centre point.
                HitData hit = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned };
                hit.m_damage.m_poison = poison;
                p.Damage(hit);
            }

            VgClient.Show(VgLang.T("$vg_msg_gravebrew_mortal"));
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
internal static class GraveBrewConsumePatch
{
    // Runs for the local player after a successful consume of this custom item.
    static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        // Failed consumes, other players and other items are ignored, so only the drinker's own
        // client applies the effect.
        if (!__result || __instance != Player.m_localPlayer || !GraveBrew24.Is(item))
        {
            return;
        }

        // An exception in the effect is logged instead of propagating out of ConsumeItem.
        try
        {
            GraveBrew24.Drunk(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Grave brew failed: " + e.Message);
        }
    }
}

/// <summary>
/// Entry point for the powers; each install step is wrapped on its own so one failure does not stop
/// the other.
/// </summary>
internal static class Powers24Module
{
    /// <summary>
    /// Harmony patch classes for the caller to apply; only the consume postfix.
    /// </summary>
    internal static Type[] Patches { get { return new[] { typeof(GraveBrewConsumePatch) }; } }

    internal static void Install()
    {
        try { BloodGift24.RegisterButton(); }
        catch (Exception e) { Plugin.Log.LogError("Blood Gift key not registered: " + e.Message); }
        try { GraveBrew24.Install(); }
        catch (Exception e) { Plugin.Log.LogError("Grave brew not installed: " + e.Message); }
    }

    internal static void RegisterRpcs(ZRoutedRpc rpc)
    {
        // The request runs as a server handler and the reply as a client handler, under the names
        // ToServer and ToPeer send.
        VgNet.Server(rpc, "VG_BloodGift", BloodGift24.OnRequest);
        VgNet.Client(rpc, "VG_BloodGiftReply", BloodGift24.OnReply);
    }

    internal static void ClientUpdate(Player p)
    {
        BloodGift24.ClientUpdate(p);
    }

    internal static void Reset()
    {
        BloodGift24.Reset();
    }
}
