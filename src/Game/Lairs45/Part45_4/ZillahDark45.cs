using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lairs45;

namespace ZaltaVel.Game.Lairs45.Part45_4
{
    /// <summary>
    /// Darkens the tower's floors where the eye meets them. Each floor gets a forced
    /// environment cloned from a base one and dimmed by the floor's ambient. Nearby torch
    /// lights are dimmed around every main-camera cull and restored after the render.
    /// On a floor whose factor is 0 the lights are turned off and their flames hidden.
    /// </summary>
    internal static class ZillahDark45
    {
        internal static bool Inside { get; private set; }
        static float _nextCheck;
        static bool _hooked;
        static bool _forced;
        static bool _toldDark;

        /// <summary>The floor under the vampire's feet, -1 outside it.</summary>
        internal static int CurrentFloor { get; private set; } = -1;

        /// <summary>The factor in force for that floor.</summary>
        internal static float CurrentFactor { get; private set; } = 1f;

        static string _envMadeFrom;

        static readonly List<Light> Lights = new List<Light>();
        static readonly List<Renderer> Flames = new List<Renderer>();
        static readonly List<Saved> SavedLights = new List<Saved>();
        static readonly List<Renderer> HiddenFlames = new List<Renderer>();
        static readonly List<Renderer> Tmp = new List<Renderer>();

        /// <summary>
        /// One light's state from just before PreCull changed it.
        /// </summary>
        struct Saved
        {
            public Light L;
            public float Intensity;
            public bool Enabled;
        }

        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZillahTower45Game.Built == null)
            {
                if (Inside) Leave();
                return;
            }

            Vector3 p = me.transform.position;
            // Once inside, every check runs, even below this height, so leaving the tower is still
            // noticed.
            if (!Inside && p.y < 3000f) return; // nowhere near the tower: free to ask

            float now = Time.time;
            if (now < _nextCheck) return;
            // The check interval is at least 0.1 s, and 0.5 s when the setting is missing.
            _nextCheck = now + Mathf.Max(0.1f, Module45_4.LightRefreshSeconds?.Value ?? 0.5f);

            TowerLayout45 layout = ZillahTower45Game.Built;
            // With MaxHalf 20, the tower is searched for within 56 units.
            Location land = ZillahTower45Game.Nearest(p, layout.MaxHalf * 2f + 16f);
            if (land == null) { if (Inside) Leave(); return; }

            Vector3 anchor = land.transform.position;
            int floors = layout.Settings.Floors;
            int hold = Module45_4.DarkFloors?.Value ?? layout.Settings.DarkFloors;
            int floor;
            float factor;
            if (!ZillahTower45.Check(p.x - anchor.x, p.y - (anchor.y + layout.Top), p.z - anchor.z,
                floors, hold, layout.MaxHalf, out floor, out factor))
            {
                if (Inside) Leave();
                return;
            }

            // the factor the game has for this floor, when it has them
            float[] games = ZillahTower45Game.FloorLight;
            // The game's own value replaces the computed factor only when the floor indexes into
            // its array.
            if (games != null && floor >= 0 && floor < games.Length) factor = games[floor];

            Inside = true;
            // The environment is forced and the warning shown only when the floor changes, not on
            // every check.
            if (floor != CurrentFloor) EnterFloor(floor, factor, floors);
            CurrentFactor = factor;
            FindLights(p);
            // A fully lit floor needs no dimming, so the hook comes off.
            Hook(factor < 1f);
        }

        static void EnterFloor(int floor, float factor, int floors)
        {
            CurrentFloor = floor;
            ForceEnvironment(floor, floors);
            // _toldDark is cleared only in Leave, so the warning comes once per visit.
            if (factor <= 0f && !_toldDark)
            {
                _toldDark = true;
                VgClient.Show(VgLang.T("$vg_l45_zillah_dark"));
            }
        }

        static void Leave()
        {
            Inside = false;
            CurrentFloor = -1;
            CurrentFactor = 1f;
            _toldDark = false;
            Hook(false);
            Lights.Clear();
            Flames.Clear();

            if (_forced)
            {
                _forced = false;
                try { if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(""); }
                catch { } // the game's own pick returns at the next refresh
            }
        }

        /// <summary>A new arrival is lit by its own factor at once.</summary>
        internal static void Reset()
        {
            // With _nextCheck at 0 the next Tick checks at once, and a null key forces the
            // environments to be rebuilt.
            Leave();
            _nextCheck = 0f;
            _envMadeFrom = null;
        }

        static void ForceEnvironment(int floor, int floors)
        {
            EnvMan em = EnvMan.instance;
            if (em == null || !string.IsNullOrEmpty(em.m_debugEnv)) return; // the debug console wins
            try
            {
                MakeEnvironments(em, floors);
                em.SetForceEnvironment(ZillahTower45.EnvironmentName(floor));
                // Set only after success, so Leave clears only a force this class applied.
                _forced = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Zillah's tower: the floor's darkness could not be set: " + e.Message);
            }
        }

        /// <summary>One environment per floor, cloned from the base one and darkened
        /// together: ambient, fog, sun colours and light intensity, with no aurora.</summary>
        static void MakeEnvironments(EnvMan em, int floors)
        {
            string basis = ZillahTower45Game.BaseEnvironment;
            float floor = Module45_4.MinAmbient?.Value ?? 0f;

            // the floors this was built for are remade when any of them change
            string made = basis + "|" + floors + "|" + floor.ToString("0.###");
            if (_envMadeFrom == made) return;

            // Falls back to "Crypt", then to whatever environment is current.
            EnvSetup src = Find(em, basis) ?? Find(em, "Crypt") ?? em.GetCurrentEnvironment();
            // Nothing is made and the key stays unset, so the next floor change tries again.
            if (src == null) return;

            for (int i = 0; i < floors; i++)
            {
                float a = ZillahTower45.Ambient(i, floors, floor);
                EnvSetup e = src.Clone();
                e.m_name = ZillahTower45.EnvironmentName(i);
                e.m_default = false; // it must never win the vote it exists to override
                e.m_alwaysDark = true;

                e.m_ambColorDay = Scale(e.m_ambColorDay, a);
                e.m_ambColorNight = Scale(e.m_ambColorNight, a);

                e.m_fogColorDay = Scale(e.m_fogColorDay, a);
                e.m_fogColorNight = Scale(e.m_fogColorNight, a);
                e.m_fogColorMorning = Scale(e.m_fogColorMorning, a);
                e.m_fogColorEvening = Scale(e.m_fogColorEvening, a);
                e.m_fogColorSunDay = Scale(e.m_fogColorSunDay, a);
                e.m_fogColorSunNight = Scale(e.m_fogColorSunNight, a);
                e.m_fogColorSunMorning = Scale(e.m_fogColorSunMorning, a);
                e.m_fogColorSunEvening = Scale(e.m_fogColorSunEvening, a);

                e.m_sunColorDay = Scale(e.m_sunColorDay, a);
                e.m_sunColorNight = Scale(e.m_sunColorNight, a);
                e.m_sunColorMorning = Scale(e.m_sunColorMorning, a);
                e.m_sunColorEvening = Scale(e.m_sunColorEvening, a);
                e.m_lightIntensityDay *= a;
                e.m_lightIntensityNight *= a;

                e.m_auroraIntensityDay = e.m_auroraIntensityNight = e.m_auroraIntensityMorning
                    = e.m_auroraIntensityEvening = 0f;
                em.AppendEnvironment(e);
            }

            _envMadeFrom = made;
            Plugin.Log.LogInfo($"Zillah's tower: {floors} floor environments made from "
                + $"'{src.m_name}' (darkest {floor:0.##}).");
        }

        static EnvSetup Find(EnvMan em, string name)
        {
            if (string.IsNullOrEmpty(name) || em.m_environments == null) return null;
            for (int i = 0; i < em.m_environments.Count; i++)
            {
                EnvSetup e = em.m_environments[i];
                if (e != null && e.m_name == name) return e;
            }
            return null;
        }

        /// <summary>
        /// Alpha is kept. (0.4, 0.2, 0.1, 1) at 0.5 gives (0.2, 0.1, 0.05, 1).
        /// </summary>
        static Color Scale(Color c, float a) => new Color(c.r * a, c.g * a, c.b * a, c.a);

        /// <summary>The torch lights near the player on a floor that is not fully lit,
        /// and on a black floor also their flames, which are particle renderers
        /// beside the light.</summary>
        static void FindLights(Vector3 pos)
        {
            Lights.Clear();
            Flames.Clear();
            // With empty lists PreCull changes nothing on a fully lit floor.
            if (CurrentFactor >= 1f) return;

            float r = Module45_4.LightRadius?.Value ?? ZillahTower45.DefaultLightRadius;
            float r2 = r * r;
            Light[] found = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < found.Length; i++)
            {
                Light l = found[i];
                if (l == null || l.type != LightType.Point) continue;
                // Squared distances avoid a root: a radius of 10 compares against 100.
                if ((l.transform.position - pos).sqrMagnitude > r2) continue;
                Lights.Add(l);
                // Flames are gathered only on a black floor, where the light itself is turned off.
                if (CurrentFactor > 0f) continue;

                // a black floor shows the flame itself, which the light no longer lights;
                // the flame sits one hierarchy level above the light
                Transform root = l.transform.parent != null ? l.transform.parent : l.transform;
                Tmp.Clear();
                root.GetComponentsInChildren(false, Tmp);
                int drawn = 0;
                // At most 16 flame renderers per light.
                for (int k = 0; k < Tmp.Count && drawn < 16; k++)
                {
                    Renderer fr = Tmp[k];
                    if (fr == null) continue;
                    Type t = fr.GetType();
                    // Particle renderers are matched by type name; mesh renderers are excluded
                    // outright.
                    if (fr is MeshRenderer || fr is SkinnedMeshRenderer || t.Name != "ParticleSystemRenderer") continue;
                    Flames.Add(fr);
                    drawn++;
                }
            }
            Tmp.Clear();
        }

        static void Hook(bool on)
        {
            // Subscribing only on a change keeps each handler attached at most once.
            if (on == _hooked) return;
            _hooked = on;
            if (on)
            {
                Camera.onPreCull += PreCull;
                Camera.onPostRender += PostRender;
            }
            else
            {
                Camera.onPreCull -= PreCull;
                Camera.onPostRender -= PostRender;
                // Removing the hook also undoes anything still dimmed, so no light stays dark
                // after leaving.
                Restore();
            }
        }

        static bool IsMain(Camera cam)
            => cam != null && GameCamera.instance != null && cam == GameCamera.instance.m_camera;

        static void PreCull(Camera cam)
        {
            // Only the main view is darkened; other cameras see the lights unchanged.
            if (!IsMain(cam) || !Inside) return;
            try
            {
                float f = CurrentFactor;
                for (int i = 0; i < Lights.Count; i++)
                {
                    Light l = Lights[i];
                    if (l == null) continue;
                    // The light is saved before it is changed, so Restore can put back both its
                    // intensity and whether it was on.
                    SavedLights.Add(new Saved { L = l, Intensity = l.intensity, Enabled = l.enabled });
                    if (f <= 0f) l.enabled = false; else l.intensity = ZillahTower45.Dim(l.intensity, f);
                }
                for (int i = 0; i < Flames.Count; i++)
                {
                    Renderer r = Flames[i];
                    // Renderers that were already off are not recorded, so Restore never turns on
                    // one the game had hidden.
                    if (r == null || !r.enabled) continue;
                    HiddenFlames.Add(r);
                    r.enabled = false;
                }
            }
            catch (Exception e)
            {
                // undo whatever was dimmed before the failure
                Restore();
                Plugin.Log.LogWarning("Zillah's tower darkness failed: " + e.Message);
            }
        }

        static void PostRender(Camera cam)
        {
            if (IsMain(cam)) Restore();
        }

        /// <summary>Restored after every main render, and also when the hook is removed.</summary>
        internal static void Restore()
        {
            // Walking backwards matters if a light was saved twice before one restore: the
            // earliest saved value, the undimmed one, is written last and wins.
            for (int i = SavedLights.Count - 1; i >= 0; i--)
            {
                Saved s = SavedLights[i];
                try { if (s.L != null) { s.L.intensity = s.Intensity; s.L.enabled = s.Enabled; } }
                catch { }
            }
            SavedLights.Clear();
            for (int i = HiddenFlames.Count - 1; i >= 0; i--)
            {
                try { if (HiddenFlames[i] != null) HiddenFlames[i].enabled = true; } catch { }
            }
            HiddenFlames.Clear();
        }
    }
}
