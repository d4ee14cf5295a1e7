/*
 * Registers two ability buttons with a check that no typing or UI owns the keyboard, and
 * implements a toggled sense that marks characters near a vampire. Toggle checks the auto-off
 * rules and the activation cost, spends the cost, then hooks camera callbacks; Update, run each
 * frame, re-checks those rules, drains blood in small chunks, re-selects targets at an interval
 * and caches their mesh renderers. On the main camera PreCull swaps each cached renderer's
 * materials for a red overlay and PostRender puts the originals back, while OnGUI draws red
 * outline boxes instead whenever the overlay is not in use. Stop undoes the hook, the swaps and
 * the cached targets.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using Vampirizm.Core;

namespace ZaltaVel.Game
{
    /// <summary>Ability key bindings and the check whether the keyboard is free for them.</summary>
    internal static class VgInput
    {
        /// <summary>
        /// Button names shared by registration, Pressed and RowButtons.
        /// </summary>
        internal const string BloodSenseButton = "VgBloodSense";
        internal const string MistEscapeButton = "VgMistEscape";

        /// <summary>
        /// Each button is bound to its config key and marked inactive in GUI and custom GUI, so it
        /// does not fire while a menu is open.
        /// </summary>
        internal static void Register()
        {
            InputManager.Instance.AddButton("dev.example.zaltavel", new ButtonConfig
            { Name = BloodSenseButton, Config = VgConfig5.BloodSenseKey, ActiveInGUI = false, ActiveInCustomGUI = false });
            InputManager.Instance.AddButton("dev.example.zaltavel", new ButtonConfig
            { Name = MistEscapeButton, Config = VgConfig5.MistEscapeKey, ActiveInGUI = false, ActiveInCustomGUI = false });
        }

        /// <summary>
        /// RowButtons and RowLabels are parallel arrays: the label at an index belongs to the
        /// button at the same index.
        /// </summary>
        internal static readonly string[] RowButtons = { BloodSenseButton, MistEscapeButton };
        internal static readonly string[] RowLabels = { "$vg_ui_ability_key_bloodsense", "$vg_ui_ability_key_mist" };

        /// <summary>False when typing or another UI owns the keyboard: no key acts there.</summary>
        internal static bool TakeInput()
        {
            // Any one of these returns false: free-fly camera, focused chat, an open menu,
            // console, text input, map, inventory or store, or a key rebind in progress.
            if (GameCamera.InFreeFly()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
            return !ZInput.s_IsRebindActive;
        }

        internal static bool Pressed(string button)
        {
            // Any exception, such as a lookup for an unregistered button, counts as not pressed.
            try { return TakeInput() && ZInput.GetButtonDown(button); }
            catch { return false; }
        }
    }

    /// <summary>
    /// P-VAMP-37 5.3: the vampire's sense. Red outlines around hostiles and lost vampires in range.
    /// Activation spends a little blood and a per-minute drain applies while on. Marks are an overlay
    /// shader drawn with ZTest Always, swapped in before the main camera culls and restored after it
    /// renders. Where the shader is unavailable, red corner markers drawn in OnGUI stand in.
    /// </summary>
    internal static class VgBloodSense
    {
        // The active-frame path allocates nothing: target lists, swap records, overlay-material arrays
        // and per-character renderer groups are all persistent or cached.
        private static readonly List<Character> Targets = new List<Character>();
        /// <summary>
        /// Rebuilt on every refresh with the mesh renderers of the current targets only; PreCull
        /// walks this cache, not Targets.
        /// </summary>
        private static readonly Dictionary<Character, Renderer[]> RendererCache = new Dictionary<Character, Renderer[]>();
        /// <summary>
        /// Renderers whose materials are currently swapped, each with its original array; the list
        /// must be emptied after every main-camera render.
        /// </summary>
        private static readonly List<Swap> Swapped = new List<Swap>();
        /// <summary>
        /// Scratch list of candidates with their distance, reused by each refresh.
        /// </summary>
        private static readonly List<PerfRules.Ranked<Character>> Found = new List<PerfRules.Ranked<Character>>();
        private static readonly List<Renderer> AllRenderers = new List<Renderer>();
        private static readonly List<Renderer> MeshRenderers = new List<Renderer>();
        /// <summary>
        /// One overlay-filled material array per material count, so bodies with the same number of
        /// slots share an array.
        /// </summary>
        private static readonly Dictionary<int, Material[]> OverlayByLength = new Dictionary<int, Material[]>();
        /// <summary>
        /// Set to 0 on activation so the first Update refreshes at once.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Fractional drain gathered across frames until it is worth spending.
        /// </summary>
        private static float _drainCarry;
        private static Material _overlay;
        /// <summary>
        /// Guards a single shader lookup: if the shader is missing the first time, it is not looked
        /// up again.
        /// </summary>
        private static bool _shaderChecked;
        private static bool _hooked;
        private static Texture2D _white;

        internal static bool Active { get; private set; }

        /// <summary>Read-only view of the current targets; the list is refreshed by
        /// <see cref="Refresh"/> and never reallocated.</summary>
        internal static System.Collections.Generic.IReadOnlyList<Character> CurrentTargets => Targets;

        internal static bool OverlayAvailable
        {
            get
            {
                // Builds the material on first access: semi-transparent red, alpha blending, no
                // face culling, no depth write and ZTest Always so marked bodies show through
                // walls, in render queue 4000 so it draws after most scene geometry.
                if (!_shaderChecked)
                {
                    _shaderChecked = true;
                    var shader = Shader.Find("Hidden/Internal-Colored");
                    if (shader != null && shader.isSupported)
                    {
                        _overlay = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, name = "VG_BloodSense" };
                        _overlay.SetColor("_Color", new Color(1f, 0.05f, 0.05f, 0.55f));
                        _overlay.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _overlay.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        _overlay.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                        _overlay.SetInt("_ZWrite", 0);
                        _overlay.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                        _overlay.renderQueue = 4000;
                        Plugin.Log.LogInfo("Blood Sense: overlay shader 'Hidden/Internal-Colored' found (ZTest Always).");
                    }
                    else Plugin.Log.LogWarning("Blood Sense: shader 'Hidden/Internal-Colored' not available; using screen markers.");
                }
                return _overlay != null;
            }
        }

        /// <summary>
        /// The mode string "Marker" forces the screen boxes; any other mode uses the overlay when
        /// the shader exists. Reading this property can trigger the one-time shader lookup.
        /// </summary>
        private static bool UseOverlay => VgConfig5.BloodSenseMode.Value != "Marker" && OverlayAvailable;
        internal static void Toggle(Player p)
        {
            // A second press while active turns the sense off with no message.
            if (Active) { Stop(p, null); return; }

            VgSettings5 s = VgConfig5.S;
            VampireController vc = VampireController.Local;
            float blood = vc != null ? vc.State.Blood : 0f;
            BloodSenseRules.OffReason reason = BloodSenseRules.AutoOff(s.BloodSenseEnabled, VgState.IsVampire(p), blood,
                p.IsDead(), VgClient.InTorpor, VgHunt.Staked, VgMist.Active, VgHunt.HolyExposed(p));
            // Auto-off reasons take precedence; only when none applies does an unaffordable
            // activation cost become NoBlood.
            if (reason == BloodSenseRules.OffReason.None && !BloodSenseRules.CanActivate(blood, s.BloodSenseActivationCost))
                reason = BloodSenseRules.OffReason.NoBlood;
            if (reason != BloodSenseRules.OffReason.None) { VgClient.Show(Explain(reason)); return; }
            // The cost is spent only after every check has passed; a failed spend, or a missing
            // controller with a positive cost, shows the no-blood message and leaves the sense
            // off.
            if (s.BloodSenseActivationCost > 0f && (vc == null || !vc.SpendBlood(s.BloodSenseActivationCost)))
            { VgClient.Show(VgLang.T("$vg_msg_ability_no_blood")); return; }

            Active = true;
            // Resets the refresh timer and the drain carry so a new activation neither waits for a
            // refresh nor inherits drain from an earlier one.
            _nextRefresh = 0f;
            _drainCarry = 0f;
            Hook(true);
            VgEffects5.Toggle(p, VgEffects5.BloodSenseSE, VgEffects5.BloodSenseHash, true);
        }

        internal static void Stop(Player p, string message = null)
        {
            // Does nothing when already inactive, so callers can invoke it repeatedly. Restore
            // runs before the caches are cleared so no renderer keeps the overlay; a null player
            // skips the status-effect toggle, and an empty message shows nothing.
            if (!Active) return;
            Active = false;
            Restore();
            Targets.Clear();
            RendererCache.Clear();
            Hook(false);
            if (p != null) VgEffects5.Toggle(p, VgEffects5.BloodSenseSE, VgEffects5.BloodSenseHash, false);
            if (!string.IsNullOrEmpty(message)) VgClient.Show(message);
        }

        private static string Explain(BloodSenseRules.OffReason r)
        {
            // Dead, torpor, staked, mist and any other reason share the generic cannot-now text.
            switch (r)
            {
                case BloodSenseRules.OffReason.NoBlood: return VgLang.T("$vg_msg_ability_no_blood");
                case BloodSenseRules.OffReason.NotVampire: return VgLang.T("$vg_reason_ability_only_vampire");
                case BloodSenseRules.OffReason.HolyExposure: return VgLang.T("$vg_reason_ability_holy_blocks");
                case BloodSenseRules.OffReason.Disabled: return VgLang.T("$vg_reason_ability_bloodsense_disabled");
                default: return VgLang.T("$vg_reason_client_cannot_now");
            }
        }

        internal static void Update(Player p)
        {
            if (!Active) return;
            VgSettings5 s = VgConfig5.S;
            VampireController vc = VampireController.Local;
            float blood = vc != null ? vc.State.Blood : 0f;
            BloodSenseRules.OffReason reason = BloodSenseRules.AutoOff(s.BloodSenseEnabled, VgState.IsVampire(p), blood,
                p.IsDead(), VgClient.InTorpor, VgHunt.Staked, VgMist.Active, VgHunt.HolyExposed(p));
            if (reason != BloodSenseRules.OffReason.None)
            {
                // Only running out of blood ends with a message; the other reasons switch the
                // sense off silently.
                Stop(p, reason == BloodSenseRules.OffReason.NoBlood ? VgLang.T("$vg_msg_ability_bloodsense_ended") : null);
                return;
            }

            // DrainFor's amount is banked each frame and only spent once at least 0.25 has built
            // up, so spending does not happen every frame. The spend is capped at current blood;
            // if that spend fails, whatever blood is left is spent instead, and empty blood ends
            // the sense.
            _drainCarry += BloodSenseRules.DrainFor(Time.deltaTime, s.BloodSensePerMinute);
            if (_drainCarry >= 0.25f && vc != null)
            {
                float take = Mathf.Min(_drainCarry, vc.State.Blood);
                _drainCarry = 0f;
                if (take > 0f && !vc.SpendBlood(take)) vc.SpendBlood(vc.State.Blood);
                if (vc.State.Blood <= 0f) { Stop(p, VgLang.T("$vg_msg_ability_bloodsense_ended")); return; }
            }

            if (Time.time >= _nextRefresh)
            {
                // The interval has a floor of 0.1 s, so a configured 0 still refreshes at most ten
                // times a second.
                _nextRefresh = Time.time + Mathf.Max(0.1f, s.BloodSenseRefreshSeconds);
                Refresh(p, s);
            }
            // Give back any materials still swapped since the last render.
            if (Swapped.Count > 0) Restore();
        }

        private static void Refresh(Player self, VgSettings5 s)
        {
            // Range comes from GenTable for the player's generation. Each candidate that
            // BloodSenseRules accepts, and that is not a player in mist, is stored with its
            // distance as Key and its scan index as Order.
            float range = GenTable.Get(s.BloodSenseRange, VgState.Generation(self));
            Vector3 origin = self.transform.position;
            Targets.Clear();
            // One character list per refresh; the nearest targets are kept up to the cap.
            List<PerfRules.Ranked<Character>> found = Found;
            found.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                bool player = c is Player;
                if (!BloodSenseRules.IsTarget(player, c == self, c.IsDead(), player && VgState.IsVampire(c))) continue;
                if (player && VgState.InMist(c)) continue;    // players in mist are not sensed
                float d = Vector3.Distance(origin, c.transform.position);
                if (d <= range) found.Add(new PerfRules.Ranked<Character> { Item = c, Key = d, Order = found.Count });
            }
            // The cap is raised to at least 1, so a configured 0 or a negative value still keeps
            // the single nearest target.
            PerfRules.TakeNearest(found, System.Math.Max(1, s.BloodSenseMaxTargets), Targets);
            found.Clear();
            RendererCache.Clear();
            foreach (Character c in Targets)
            {
                AllRenderers.Clear();
                MeshRenderers.Clear();
                // Only active child renderers are collected, and of those only skinned and plain
                // mesh renderers are kept, so particle, line and trail renderers are never
                // overlaid.
                c.GetComponentsInChildren<Renderer>(false, AllRenderers);
                foreach (Renderer r in AllRenderers)
                    if (r is SkinnedMeshRenderer || r is MeshRenderer) MeshRenderers.Add(r);
                RendererCache[c] = MeshRenderers.ToArray();
            }
            AllRenderers.Clear();
            MeshRenderers.Clear();
        }

        /// <summary>The overlay array for a body with this many materials; reused while unchanged.</summary>
        private static Material[] OverlayArray(int length)
        {
            // A cached array is reused only while its first slot still holds the current overlay
            // material; a length of 0 returns the cached empty array. Every slot gets the overlay,
            // so each submesh draws red.
            if (OverlayByLength.TryGetValue(length, out Material[] cached) && (length == 0 || cached[0] == _overlay)) return cached;
            cached = new Material[length];
            for (int i = 0; i < length; i++) cached[i] = _overlay;
            OverlayByLength[length] = cached;
            return cached;
        }

        private static void Hook(bool on)
        {
            // The guard keeps the handlers from being added twice or removed when never added.
            // These static camera events fire for every camera, hence the main-camera checks in
            // the handlers.
            if (on == _hooked) return;
            _hooked = on;
            if (on) { Camera.onPreCull += PreCull; Camera.onPostRender += PostRender; }
            else { Camera.onPreCull -= PreCull; Camera.onPostRender -= PostRender; }
        }

        private static bool IsMain(Camera cam) => cam != null && GameCamera.instance != null && cam == GameCamera.instance.m_camera;

        private static void PreCull(Camera cam)
        {
            // Only the main game camera gets the overlay; dead or destroyed targets and disabled
            // renderers are skipped. sharedMaterials is used so no per-renderer material instances
            // are created.
            if (!Active || !UseOverlay || !IsMain(cam)) return;
            try
            {
                foreach (KeyValuePair<Character, Renderer[]> kv in RendererCache)
                {
                    if (kv.Key == null || kv.Key.IsDead()) continue;
                    foreach (Renderer r in kv.Value)
                    {
                        if (r == null || !r.enabled) continue;
                        Material[] orig = r.sharedMaterials;
                        if (orig == null || orig.Length == 0) continue;
                        Material[] swap = OverlayArray(orig.Length);
                        // The original array is recorded before it is replaced, so Restore can
                        // always put it back.
                        Swapped.Add(new Swap { R = r, Original = orig });
                        r.sharedMaterials = swap;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // If a swap throws, the renderers already swapped are restored at once rather than
                // left red.
                Restore();
                Plugin.Log.LogWarning("Blood Sense overlay failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Restoring right after the main camera renders means other cameras and game logic see the
        /// real materials.
        /// </summary>
        private static void PostRender(Camera cam) { if (IsMain(cam)) Restore(); }

        internal static void Restore()
        {
            // Walks the list backwards: if a renderer was swapped twice before a render, its
            // second record holds the overlay array and its first the real materials, so the real
            // ones are written last. Failures on single renderers are ignored so the rest still
            // get restored.
            for (int i = Swapped.Count - 1; i >= 0; i--)
            {
                Swap s = Swapped[i];
                try { if (s.R != null) s.R.sharedMaterials = s.Original; } catch { }
            }
            Swapped.Clear();
        }

        /// <summary>The screen-space fallback used when the overlay shader is unavailable.</summary>
        internal static void OnGUI()
        {
            // Drawn only when the overlay is not in use and there are targets to show.
            if (!Active || UseOverlay || Targets.Count == 0 || GameCamera.instance == null) return;
            Camera cam = GameCamera.instance.m_camera;
            if (cam == null) return;
            if (_white == null) _white = Texture2D.whiteTexture;
            Color prev = GUI.color;
            GUI.color = new Color(1f, 0.1f, 0.1f, 0.85f);
            foreach (Character c in Targets)
            {
                if (c == null || c.IsDead()) continue;
                Vector3 pos = cam.WorldToScreenPoint(c.GetCenterPoint());
                // A depth of zero or less means the target is behind the camera.
                if (pos.z <= 0) continue;
                // Width shrinks with depth, 600 / depth clamped to 10–80 pixels: at 20 m it is 30
                // wide and 60 tall, and at 5 m the 120 is clamped to 80. Screen y is flipped for
                // GUI space, and the box reaches w above and below the target's centre.
                float w = Mathf.Clamp(600f / Mathf.Max(1f, pos.z), 10f, 80f);
                Rect r = new Rect(pos.x - w / 2f, Screen.height - pos.y - w, w, w * 2f);
                // Four 2-pixel strips form the top, bottom, left and right edges of the box.
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), _white);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 2f, r.width, 2f), _white);
                GUI.DrawTexture(new Rect(r.x, r.y, 2f, r.height), _white);
                GUI.DrawTexture(new Rect(r.xMax - 2f, r.y, 2f, r.height), _white);
            }
            GUI.color = prev;
        }

        /// <summary>
        /// One swapped renderer and the material array to give back to it.
        /// </summary>
        private struct Swap { public Renderer R; public Material[] Original; }
    }
}
