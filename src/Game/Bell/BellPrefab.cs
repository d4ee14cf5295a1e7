/*
 * Creates and registers the VG_WarningBell building piece, and keeps its build cost in step with
 * the WarningBellRecipe setting. Install wires Register to the vanilla-prefab event. It wires
 * ApplyRecipe to item registration, to edits of the Items/WarningBellRecipe entry and to config
 * reloads. Register runs Build once. Build chooses a source prefab and clones it. It reads the
 * item stand's attach point and orientation before destroying the stands. It then adds the bell
 * model, configures Piece, WearNTear and ZNetView, and ensures a solid collider. Finally it adds
 * VgWarningBell and hands the piece to VgRegister. ApplyRecipe resolves the configured
 * requirements against ObjectDB. It writes them to both the registered piece and the live scene
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Bell
{
    /// <summary>
    /// The warning bell. The prefab is cloned from the game: the Fader Altar's bell holder if the game
    /// has one, else one of the fallback posts. The clone keeps the game's collider and WearNTear; its
    /// item stands are removed and the vanilla Bell item's model is put in their place, using the
    /// stand's attach point and the item's orientation settings.
    /// </summary>
    internal static class BellPrefab
    {
        /// <summary>
        /// Becomes true only after Build returns without throwing.
        /// </summary>
        private static bool _registered;

        internal static void Install(ConfigFile cfg)
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += ApplyRecipe;
            cfg.SettingChanged += (_, e) =>
            {
                // Null-conditionals cover event args without a changed setting; only the one
                // section/key pair triggers a recipe refresh.
                ConfigDefinition d = e?.ChangedSetting?.Definition;
                if (d != null && d.Section == "Items" && d.Key == "WarningBellRecipe")
                {
                    ApplyRecipe();
                }
            };
            cfg.ConfigReloaded += (_, __) => ApplyRecipe();
        }

        private static void Register()
        {
            // The handler removes itself first, so a failed Build is not retried by this event;
            // _registered then stays false.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (_registered)
            {
                return;
            }

            try
            {
                // A failed name check is only logged; the build still goes ahead.
                if (!BellRules.SafeFromFaderAltar("VG_WarningBell"))
                {
                    Plugin.Log.LogWarning("Bell: prefab name mismatch or unsafe name VG_WarningBell");
                }

                Build();
                _registered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not create VG_WarningBell: " + e);
            }
        }

        /// <summary>The prefab the bell was cloned from.</summary>
        internal static string ClonedFrom = "";

        private static void Build()
        {
            GameObject bellItem = PrefabManager.Instance.GetPrefab("Bell");
            // bellDrop stays null when the Bell item is absent; later steps check for that.
            ItemDrop bellDrop = bellItem != null ? bellItem.GetComponent<ItemDrop>() : null;

            // The Fader Altar holder is preferred; otherwise the first existing name in
            // BellRules.FallbackSources is used, and null if none exists.
            string source = PrefabManager.Instance.GetPrefab("fader_bellholder") != null
                ? "fader_bellholder"
                : BellRules.FallbackSources.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
            if (source == null)
            {
                throw new Exception("no source prefab (fader_bellholder / posts) found");
            }

            GameObject go = PrefabManager.Instance.CreateClonedPrefab("VG_WarningBell", source);
            if (go == null)
            {
                throw new Exception("clone of " + source + " failed");
            }

            // Stays "" unless a clone was actually created.
            ClonedFrom = source;

            // Capture the item stand's attach point and orientation BEFORE stripping it.
            Transform attach = null;
            // Neutral defaults leave the item's own attach transform unchanged when no orientation
            // settings are read.
            Vector3 offPos = Vector3.zero;
            Vector3 offScale = Vector3.one;
            Quaternion offRot = Quaternion.identity;
            ItemStand stand = go.GetComponent<ItemStand>();
            if (stand != null)
            {
                try
                {
                    // With no Bell item, GetAttach is given null item data.
                    attach = stand.GetAttach(bellDrop != null ? bellDrop.m_itemData : null);
                    if (bellDrop != null)
                    {
                        List<ItemStand.OrientationSettings> o = new List<ItemStand.OrientationSettings>();
                        stand.GetOrientationSettings(bellDrop.m_itemData, ref o);
                        // Only the first orientation entry is used.
                        if (o.Count > 0)
                        {
                            offPos = o[0].m_position;
                            offRot = Quaternion.Euler(o[0].m_rotation);
                            offScale = o[0].m_scale;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failed read is not fatal; the defaults above stay in effect.
                    Plugin.Log.LogWarning("Bell: stand orientation not read: " + e.Message);
                }
            }
            if (attach == null)
            {
                // Depth-first fallback to a child named "attach"; if none exists, attach stays
                // null and the model is parented to the root.
                attach = Utils.FindChild(go.transform, "attach", Utils.IterativeSearchType.DepthFirst);
            }

            // The true argument includes inactive children. DestroyImmediate removes the stands at
            // once, so the later component lookups in this method no longer see them.
            foreach (ItemStand s in go.GetComponentsInChildren<ItemStand>(true))
            {
                UnityEngine.Object.DestroyImmediate(s);
            }

            // The bell item itself, on the stand.
            if (bellItem != null)
            {
                // Only the Fader Altar holder counts as a stand; fallback posts get the
                // fixed-height placement.
                BakeBellModel(go, bellItem, bellDrop, attach, offPos, offRot, offScale, source == "fader_bellholder");
            }
            else
            {
                Plugin.Log.LogWarning("Bell: vanilla Bell item not found; the piece shows the base model only.");
            }

            // The clone's own Piece is reused when present, otherwise one is added.
            Piece piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
            piece.m_allowedInDungeons = false;
            piece.m_groundPiece = false;
            if (bellDrop != null)
            {
                try
                {
                    // If reading the icon throws, the clone's icon remains.
                    piece.m_icon = bellDrop.m_itemData.GetIcon();
                }
                catch { /* keep the clone's own icon */ }
            }

            // Iron material and 400 health apply whether the WearNTear came from the clone or was
            // just added; CopyEffects then fills only empty effect lists.
            WearNTear wnt = go.GetComponent<WearNTear>() ?? go.AddComponent<WearNTear>();
            wnt.m_materialType = WearNTear.MaterialType.Iron;
            wnt.m_health = 400f;
            CopyEffects(wnt);

            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }

            // Checked after the stands are gone, so only the colliders that remain count.
            EnsureCollider(go);
            go.AddComponent<VgWarningBell>();

            PieceConfig pc = new PieceConfig
            {
                Name = "$vg_piece_bell",
                Description = "$vg_desc_bell",
                PieceTable = "_HammerPieceTable",
                Category = "Misc",
                CraftingStation = "piece_workbench",
                Requirements = VgItems.ParseRequirements(VgConfig11.WarningBellRecipe.Value)
            };
            if (piece.m_icon != null)
            {
                // Pc.Icon is set only when an icon was found, so a null icon never overrides the
                // default.
                pc.Icon = piece.m_icon;
            }

            CustomPiece customPiece = new CustomPiece(go, false, pc);
            VgRegister.AddPiece(customPiece, "Bell", "fader_bellholder");
            Plugin.Log.LogInfo("Bell: VG_WarningBell registered (cloned from " + source + ")" + Describe(go));
        }

        /// <summary>
        /// Put the bell item on the stand: a clone of the item's attach model under the stand's attach
        /// point, with the item's own orientation settings applied. Off the stand it is placed at a fixed
        /// height instead. All pickability/sync/physics off.
        /// </summary>
        private static void BakeBellModel(
            GameObject go,
            GameObject bellItem,
            ItemDrop bellDrop,
            Transform attach,
            Vector3 offPos,
            Quaternion offRot,
            Vector3 offScale,
            bool onStand)
        {
            // When the Bell item has no attach prefab, nothing is baked and the piece keeps its
            // base model.
            GameObject che = ItemStand.GetAttachPrefab(bellItem);
            if (che == null)
            {
                Plugin.Log.LogWarning("Bell: the Bell item has no attach model.");
                return;
            }

            GameObject model = ItemStand.GetAttachGameObject(che);
            Transform parent = attach != null ? attach : go.transform;
            // The false argument keeps local coordinates, so the transform values below are
            // relative to the attach point, or to the root.
            GameObject copy = UnityEngine.Object.Instantiate(model, parent, false);
            copy.name = "vg_bell_model";
            // The offsets are combined with the attach prefab's transform: positions add,
            // rotations multiply, and scales multiply per axis; a scale of (1,1,1) with an offset
            // of (0.5,0.5,0.5) gives 0.5 on each axis.
            copy.transform.localPosition = che.transform.localPosition + offPos;
            copy.transform.localRotation = che.transform.localRotation * offRot;
            copy.transform.localScale = Vector3.Scale(che.transform.localScale, offScale);
            if (!onStand)
            {
                // Off the stand only the position is overridden, to 2 up and 0.3 forward of the
                // parent; rotation and scale stay as computed.
                copy.transform.localPosition = new Vector3(0f, 2f, 0.3f);
            }

            Strip<ItemDrop>(copy);
            Strip<ZSyncTransform>(copy);
            Strip<Floating>(copy);
            Strip<ZNetView>(copy);
            Strip<Rigidbody>(copy);
        }

        private static void Strip<T>(GameObject go) where T : Component
        {
            // Includes inactive children, so nested copies of T are removed too.
            foreach (T c in go.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }

        private static void CopyEffects(WearNTear wnt)
        {
            // Sources are tried in order, and the first one that has a WearNTear is the only one
            // used.
            foreach (string sourceName in new[] { "iron_grate", "wood_pole2" })
            {
                GameObject source = PrefabManager.Instance.GetPrefab(sourceName);
                WearNTear s = source != null ? source.GetComponent<WearNTear>() : null;
                if (s == null)
                {
                    continue;
                }
                // Only missing or empty effect lists are replaced, so effects the clone already
                // has are kept.
                if (wnt.m_hitEffect == null || wnt.m_hitEffect.m_effectPrefabs == null || wnt.m_hitEffect.m_effectPrefabs.Length == 0)
                {
                    wnt.m_hitEffect = s.m_hitEffect;
                }
                if (wnt.m_destroyedEffect == null || wnt.m_destroyedEffect.m_effectPrefabs == null || wnt.m_destroyedEffect.m_effectPrefabs.Length == 0)
                {
                    wnt.m_destroyedEffect = s.m_destroyedEffect;
                }
                // Returns after the first usable source even if nothing was copied; with
                // iron_grate present, wood_pole2 is never consulted.
                return;
            }
        }

        private static void EnsureCollider(GameObject go)
        {
            // Any non-trigger collider, even on an inactive child, counts as solid.
            if (go.GetComponentsInChildren<Collider>(true).Any(c => c != null && !c.isTrigger))
            {
                return;
            }

            CapsuleCollider col = go.AddComponent<CapsuleCollider>();
            col.radius = 0.3f;
            // A height of 2.5 centred at 1.25 spans y 0 to 2.5 above the pivot.
            col.height = 2.5f;
            col.center = new Vector3(0f, 1.25f, 0f);
            int pieceLayer = LayerMask.NameToLayer("piece");
            // NameToLayer returns -1 for an unknown layer, so the layer is changed only when
            // "piece" exists.
            if (pieceLayer >= 0)
            {
                go.layer = pieceLayer;
            }

            Plugin.Log.LogInfo("Bell: no solid collider on the base; added a capsule.");
        }

        private static string Describe(GameObject go)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                // Each entry reads path @localPosition: component names, with colliders tagged as
                // trigger or solid.
                sb.Append("\n  ").Append(Path(go.transform, t)).Append(" @").Append(t.localPosition.ToString("F2")).Append(':');
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c != null && !(c is Transform))
                    {
                        sb.Append(' ').Append(c.GetType().Name);
                        if (c is Collider col)
                        {
                            sb.Append(col.isTrigger ? "(trigger)" : "(solid)");
                        }
                    }
                }
            }

            return sb.ToString();
        }

        private static string Path(Transform root, Transform t)
        {
            // The root is named directly; descendants get a path without it, so root/a/b yields
            // "a/b".
            if (t == root)
            {
                return root.name;
            }

            List<string> parts = new List<string>();
            // The loop also stops at null, so a transform outside root yields its full chain up to
            // the scene top.
            for (Transform x = t; x != null && x != root; x = x.parent)
            {
                parts.Add(x.name);
            }

            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        internal static void ApplyRecipe()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    // Without ObjectDB, item names cannot be resolved; the later items-registered
                    // call applies the recipe.
                    return;
                }

                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                foreach (RequirementConfig r in VgItems.ParseRequirements(VgConfig11.WarningBellRecipe.Value))
                {
                    GameObject prefab = db.GetItemPrefab(r.Item);
                    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // Unknown item names are skipped with a warning, and the rest of the recipe
                    // still applies.
                    if (item == null)
                    {
                        Plugin.Log.LogWarning("Bell: recipe item '" + r.Item + "' not found; ignored.");
                        continue;
                    }

                    // Amounts do not grow per level, and the full cost is recovered when the piece
                    // is removed.
                    reqs.Add(new Piece.Requirement
                    {
                        m_resItem = item,
                        m_amount = r.Amount,
                        m_amountPerLevel = 0,
                        m_recover = true
                    });
                }

                // When no item resolves, the existing resources stay, so an empty or invalid
                // setting does not wipe the cost.
                if (reqs.Count == 0)
                {
                    return;
                }

                // One array is shared by the registered piece and the live prefab.
                Piece.Requirement[] resources = reqs.ToArray();
                Piece piece = PieceManager.Instance.GetPiece("VG_WarningBell")?.Piece;
                if (piece != null)
                {
                    piece.m_resources = resources;
                }

                // The live prefab too, so an edit shows up at once.
                GameObject live = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("VG_WarningBell") : null;
                Piece livePiece = live != null ? live.GetComponent<Piece>() : null;
                if (livePiece != null)
                {
                    livePiece.m_resources = resources;
                }
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown, so a bad setting cannot break
                // the event that called this.
                Plugin.Log.LogWarning("Bell: could not apply WarningBellRecipe: " + e.Message);
            }
        }
    }
}
