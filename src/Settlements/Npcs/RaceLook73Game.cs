/*
 * Gives a settler the look of its race, checking about once a second after Awake. A Trenta settler
 * gets a crown on its head and a uniform scale. An Alfar settler gets a grey body texture and a
 * width and height scale. Methods and config values come by reflection from the RacesOfValheim
 * types when RovInterop reports them installed. Those lookups are cached, and static off-flags
 * stop a failed path from being tried again, so fallbacks such as a crown built from primitives
 * take over. OnRagdoll adds a copy of the component to a ragdoll, carrying the settler's race
 * over.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Rov;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Npcs
{
    // Dresses one settler as the race its prefab names.
    internal sealed class RaceLook73Game : MonoBehaviour
    {
        /// <summary>
        /// FindCrown matches children on this exact name before MakeCrown builds a new crown, and
        /// MakeCrown gives every crown it makes this name.
        /// </summary>
        internal const string CrownName = "VG_RaceCrown73";
        /// <summary>
        /// Update compares Time.time with _next, so Refresh runs at most once per interval rather
        /// than every frame.
        /// </summary>
        private const float RefreshSeconds = 1.0f;

        /// <summary>
        /// Each method below reads the body model through this component, and Refresh does nothing
        /// while it or its body model is missing.
        /// </summary>
        private VisEquipment _vis;
        private Transform _visual;
        /// <summary>
        /// The Visual child's scale as captured in Awake. Scale multiplies this value, not the
        /// current scale, so factors never compound.
        /// </summary>
        private Vector3 _baseScale = Vector3.one;
        /// <summary>
        /// Set by the first Scale call. After that the Visual keeps its size, so a changed config
        /// scale only shows on a new instance.
        /// </summary>
        private bool _scaled;
        private Texture _greyTex;   // for the swap to skip its own work
        private Transform _crown;
        /// <summary>
        /// The Time.time at or after which Update runs the next Refresh.
        /// </summary>
        private float _next;

        // A method that failed once fails again - one log, not a flood.
        private static bool _rovCrownOff;
        /// <summary>
        /// These flags are static, so one settler's failure switches the path off for every
        /// settler. _rovPlaceOff makes RovCrown use PlaceByConfig without trying PlaceCrown.
        /// </summary>
        private static bool _rovPlaceOff;
        /// <summary>
        /// Once this is set, Grey returns at once for every settler and leaves the body texture as
        /// it is.
        /// </summary>
        private static bool _rovGreyOff;

        /// <summary>
        /// When empty, Awake derives it from the prefab name. A value set later, as OnRagdoll does
        /// after AddComponent has already run Awake, replaces that.
        /// </summary>
        public string Race = "";
        /// <summary>
        /// Shared by every crown OwnCrown builds. _leaf is a green-tinted copy of _bark's material,
        /// made once.
        /// </summary>
        private static Material _bark, _leaf;
        /// <summary>
        /// Keyed by type and method name only, with null stored for a missing method so a failed
        /// lookup is not repeated. Overloads that share a name share one entry.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Methods =
            new Dictionary<string, MethodInfo>(StringComparer.Ordinal);

        private void Awake()
        {
            _vis = GetComponent<VisEquipment>();
            if (string.IsNullOrEmpty(Race))
                Race = RaceLooks73.RaceOfPrefab(Utils.GetPrefabName(gameObject));
            // If the settler has no child named Visual, Scale leaves the size alone.
            _visual = transform.Find("Visual");
            if (_visual != null) _baseScale = _visual.localScale;
            // The first Refresh comes one interval after Awake.
            _next = Time.time + RefreshSeconds;
        }

        private void Update()
        {
            if (Time.time < _next)
                return;
            _next = Time.time + RefreshSeconds;
            Refresh();
        }

        /// <summary>
        /// Runs from Update and can be called directly. Races other than Trenta and Alfar, matched
        /// without regard to case, are left untouched. Any exception is logged once under the key
        /// p73:refresh and swallowed, so later refreshes still run.
        /// </summary>
        internal void Refresh()
        {
            // Before the body model exists, nothing is done and the next interval tries again.
            if (_vis == null || _vis.m_bodyModel == null)   // before the set-up
                return;
            try
            {
                if (Is(SettlerLooks72.RaceTrenta))
                {
                    // If both FindCrown and MakeCrown give null, _crown stays null and the next
                    // Refresh tries again.
                    if (_crown == null)
                        _crown = FindCrown() ?? MakeCrown();
                    // The factor is TrentaConfig's VisualScale, or 1 when it is missing or not a
                    // float, passed through RaceLooks73.SaneScale with 1 as its second argument.
                    Scale(Vector3.one * RaceLooks73.SaneScale(RovFloat(
                        "RacesOfValheim.TrentaConfig", "VisualScale", 1f), 1f));
                }
                else if (Is(SettlerLooks72.RaceAlfar))
                {
                    // Called on every refresh. Grey itself returns early while the texture it
                    // applied is still on.
                    Grey();
                    float w = RaceLooks73.SaneScale(RovFloat(
                        "RacesOfValheim.AlfarConfig", "WidthScale", 0.92f), 0.92f);
                    float h = RaceLooks73.SaneScale(RovFloat(
                        "RacesOfValheim.AlfarConfig", "HeightScale", 1.05f), 1.05f);
                    // Width goes on x and z and height on y. With the defaults, a base of (1,1,1)
                    // becomes (0.92, 1.05, 0.92).
                    Scale(new Vector3(w, h, w));
                }
            }
            catch (Exception e)
            {
                RovInterop.Once("p73:refresh", () => Plugin.Log.LogWarning(
                    "Race look not refreshed: " + e.Message));
            }
        }

        private bool Is(string race)
        {
            // An ordinal, case-insensitive compare, so "trenta" and "Trenta" match.
            return string.Equals(Race, race, StringComparison.OrdinalIgnoreCase);
        }

        // Scales the Visual once.
        private void Scale(Vector3 f)
        {
            if (_visual == null || _scaled)
                return;
            // A component-wise product. For example, base (1, 1, 1) times (0.92, 1.05, 0.92) gives
            // (0.92, 1.05, 0.92).
            _visual.localScale = Vector3.Scale(_baseScale, f);
            _scaled = true;
        }

        // Races of Valheim's grey texture for an Alfar settler.
        private void Grey()
        {
            if (_rovGreyOff)
                return;
            // If the main texture is still the one recorded after the last apply, nothing is done.
            // Any other texture, or none recorded, leads to another apply.
            Texture current = MainTex();
            if (current != null && current == _greyTex)   // on after all
                return;
            // The method is looked up with the signature (VisEquipment, bool). Null, whether
            // absent or not installed, switches grey off for all settlers.
            MethodInfo apply = RovMethod("RacesOfValheim.AlfarVisuals",
                "ApplyGreyTexture", typeof(VisEquipment), typeof(bool));
            if (apply == null)
            {
                _rovGreyOff = true;
                return;
            }
            try
            {
                // This returns without setting _rovGreyOff, so the next Refresh tries again once a
                // material exists.
                if (_vis.m_bodyModel.material == null)   // Nothing to copy from
                    return;
                // A static call with the settler's VisEquipment and true.
                apply.Invoke(null, new object[] { _vis, true });
                // Records the texture now on the body, which the check at the start of Grey
                // compares against.
                _greyTex = MainTex();
            }
            catch (Exception e)
            {
                // Any exception from the call switches grey off for the whole session and logs the
                // inner message once.
                _rovGreyOff = true;
                RovInterop.Once("p73:grey", () => Plugin.Log.LogWarning(
                    "Races of Valheim's AlfarVisuals.ApplyGreyTexture failed on a"
                    + " settler (" + Inner(e) + "); Alfheim's villagers keep"
                    + " Blóðætt's pale grey skin."));
            }
        }

        /// <summary>
        /// Reads _MainTex from the body's shared material. Gives null when there is no body model,
        /// no material or no such property.
        /// </summary>
        private Texture MainTex()
        {
            Material mat = _vis.m_bodyModel != null
                ? _vis.m_bodyModel.sharedMaterial : null;
            return mat != null && mat.HasProperty("_MainTex")
                ? mat.GetTexture("_MainTex") : null;
        }

        private Transform FindCrown()
        {
            // The search includes inactive children, and the first transform with the crown name
            // wins.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == CrownName)   // the ragdoll kept the crown
                    return t;
            return null;
        }

        // The body's Head bone, else the helmet attach point.
        private Transform HeadBone()
        {
            // Looks for the first skinned-mesh bone named exactly Head. Without one it falls back
            // to m_helmet, which can itself be null.
            Transform[] bones = _vis.m_bodyModel != null
                ? _vis.m_bodyModel.bones : null;
            if (bones != null)
                foreach (Transform b in bones)
                    if (b != null && b.name == "Head")
                        return b;
            return _vis.m_helmet;
        }

        // Races of Valheim's crown where it can be had, else the mod's own.
        private Transform MakeCrown()
        {
            // MakeCrown tries RovCrown, then OwnCrown. The result is renamed and put on the body's
            // layer.
            Transform head = HeadBone();
            if (head == null)   // A half built body - the next Refresh has it
                return null;
            GameObject made = null;
            // RovCrown is skipped for good once it has failed for any settler.
            if (!_rovCrownOff)
                made = RovCrown(head);
            if (made == null)
                made = OwnCrown(head);
            if (made == null)
                return null;
            // The crown name lets FindCrown find this crown again.
            made.name = CrownName;
            // Every transform in the crown takes the body model's layer, so the crown sits on the
            // same layer as the body.
            SetLayer(made, _vis.m_bodyModel.gameObject.layer);
            return made.transform;
        }

        // Races of Valheim's own Trenta crown, copied inert and placed by its
        // PlaceCrown, or by its config offsets when that fails or misplaces it.
        private GameObject RovCrown(Transform head)
        {
            // Looked up with no parameter types and invoked with no arguments.
            MethodInfo resolve = RovMethod(
                "RacesOfValheim.TrentaVisuals", "ResolveCrownVisual");
            GameObject real = null;
            if (resolve != null)
            {
                // A result that is not a GameObject becomes null through the as cast.
                try { real = resolve.Invoke(null, null) as GameObject; }
                catch (Exception e)
                {
                    Exception err = e;
                    RovInterop.Once("p73:resolve", () => Plugin.Log.LogWarning(
                        "Races of Valheim's TrentaVisuals.ResolveCrownVisual failed ("
                        + Inner(err) + "); Greenwood's villagers get Blóðætt's branch"
                        + " crown."));
                }
            }
            // A missing method, a throwing call or a null result all set _rovCrownOff, so this
            // settler and every later one use OwnCrown.
            if (real == null)
            {
                _rovCrownOff = true;
                RovInterop.Once("p73:nocrown", () => Plugin.Log.LogInfo(
                    "P-VAMP-73: Races of Valheim's Trenta crown was not found;"
                    + " Greenwood's villagers get Blóðætt's branch crown."));
                return null;
            }
            // An inert copy that fails to build also switches the RovCrown path off.
            GameObject crown = Inert(real);
            if (crown == null)
            {
                _rovCrownOff = true;
                return null;
            }
            // Parented first with its local values kept, so PlaceCrown or PlaceByConfig work from
            // a head-relative transform.
            crown.transform.SetParent(head, false);
            bool placed = false;
            if (!_rovPlaceOff)
            {
                MethodInfo place = RovMethod("RacesOfValheim.TrentaVisuals",
                    "PlaceCrown", typeof(Transform), typeof(VisEquipment));
                if (place == null)
                {
                    _rovPlaceOff = true;
                }
                else
                {
                    try
                    {
                        // Success here only means the call did not throw. Where it left the crown
                        // is checked afterwards.
                        place.Invoke(null, new object[] { crown.transform, _vis });
                        placed = true;
                    }
                    catch (Exception e)
                    {
                        Exception err = e;
                        _rovPlaceOff = true;
                        RovInterop.Once("p73:place", () => Plugin.Log.LogWarning(
                            "Races of Valheim's TrentaVisuals.PlaceCrown failed on a"
                            + " settler (" + Inner(err) + "); its crown offsets are"
                            + " used."));
                    }
                }
            }
            // If PlaceCrown left the crown unparented, it goes back under the head and keeps the
            // world position PlaceCrown gave it.
            if (placed && crown.transform.parent == null)
                crown.transform.SetParent(head, true);
            // When PlaceCrown is off, missing or threw, the config offsets place the crown.
            if (!placed)
                PlaceByConfig(crown.transform, head);
            // A crown left far from the head is placed by the config instead
            if (Vector3.Distance(crown.transform.position, head.position) > 1f)
                PlaceByConfig(crown.transform, head);
            // The copy from Inert comes back inactive, so it is shown only once placed.
            crown.SetActive(true);
            return crown;
        }

        // The male and female offsets and scales the mod owns.
        private void PlaceByConfig(Transform crown, Transform head)
        {
            // Model index 1 takes the female offset and scale. Any other index takes the male
            // ones.
            bool female = _vis.m_currentModelIndex == 1;
            // Reparented with local values kept, so the offsets below are relative to the head.
            crown.SetParent(head, false);
            // The config vector is used as the local position, or zero when the field is missing
            // or not a Vector3.
            crown.localPosition = RovVector("RacesOfValheim.TrentaConfig",
                female ? "FemaleCrownOffsetPosition" : "CrownOffsetPosition",
                Vector3.zero);
            crown.localEulerAngles = RovVector("RacesOfValheim.TrentaConfig",
                "CrownOffsetRotation", Vector3.zero);
            // uniform - an invalid or non-positive scale falls back to one
            float scale = RovFloat("RacesOfValheim.TrentaConfig",
                female ? "FemaleCrownScale" : "CrownScale", 1f);
            // For example, a scale of 1.2 gives (1.2, 1.2, 1.2), while NaN, 0 or -0.5 give (1, 1,
            // 1).
            crown.localScale = Vector3.one
                * (float.IsNaN(scale) || scale <= 0f ? 1f : scale);
        }

        // A detached, inert copy of a prefab.
        private static GameObject Inert(GameObject template)
        {
            // The holder is inactive, so the clone made under it stays inactive in the hierarchy
            // and its scripts do not get Awake or OnEnable before they are stripped.
            GameObject holder = new GameObject("vg73_holder");
            holder.SetActive(false);
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(
                    template, holder.transform, false);
                // A component that could not be removed while another still depended on it gets
                // another try in a later pass. Removals that throw are ignored.
                for (int pass = 0; pass < 3; pass++)   // components on components
                {
                    foreach (Component c in clone.GetComponentsInChildren<Component>(true))
                    {
                        // Transforms, mesh filters, renderers, LOD groups and particle systems
                        // stay, so the copy keeps its look. Types in neither list also stay.
                        if (c == null || c is Transform || c is MeshFilter
                            || c is Renderer || c is LODGroup
                            || c.GetType().Name == "ParticleSystem")   // UnityEngine.ParticleSystemModule is their module
                            continue;
                        // Scripts, colliders, rigidbodies, joints, animators, lights and audio
                        // sources are removed. The last is matched by its type name.
                        if (c is MonoBehaviour || c is Collider || c is Rigidbody
                            || c is Joint || c is Animator || c is Light
                            || c.GetType().Name == "AudioSource")
                        {
                            try { UnityEngine.Object.DestroyImmediate(c); }
                            catch { }
                        }
                    }
                }
                // The clone is detached before the finally block destroys the holder, or it would
                // be destroyed with it.
                clone.transform.SetParent(null, false);
                clone.SetActive(false);   // The caller's Activate sets it up
                return clone;
            }
            catch (Exception e)
            {
                RovInterop.Once("p73:inert", () => Plugin.Log.LogWarning(
                    "The Trenta crown could not be copied (" + e.Message + ")."));
                return null;
            }
            finally
            {
                // Runs on success and on failure. After a failure, any clone still under the
                // holder goes with it.
                UnityEngine.Object.Destroy(holder);
            }
        }

        // Blóðætt's own crown, for Greenwood - a ring of bark twigs and
        // green leaves around the head.
        private GameObject OwnCrown(Transform head)
        {
            GameObject crown = new GameObject(CrownName);
            crown.transform.SetParent(head, false);
            // Kept upright and at unit world scale whatever the head does.
            Vector3 scale = head.lossyScale;
            // The inverse of the head's lossy scale, so the crown has about unit world scale. For
            // example, a head at 0.5 gives a local scale of 2.
            crown.transform.localScale = new Vector3(
                1f / Safe(scale.x), 1f / Safe(scale.y), 1f / Safe(scale.z));
            Vector3 up = transform.up;
            // Placed 0.19 units above the head along the settler's up and facing the settler's
            // forward, not the head's.
            crown.transform.position = head.position + up * 0.19f;
            crown.transform.rotation = Quaternion.LookRotation(
                transform.forward, up);

            Material bark = BarkMaterial();
            // The leaf material is made once from the bark. With no bark it stays null, and the
            // leaves keep the primitive's own material.
            if (_leaf == null && bark != null)
                _leaf = new Material(bark) { color = new Color(0.25f, 0.55f, 0.18f) };
            Material leaf = _leaf;
            // The step is 360 / 8 = 45 degrees. Twig i sits at angle i × 45 degrees around the
            // head's ring.
            const int branches = 8;
            for (int i = 0; i < branches; i++)
            {
                float a = i * Mathf.PI * 2f / branches;
                Vector3 side = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                // Each twig sits 0.12 out and 0.03 up, and its leaf sits 0.145 out and 0.10 up.
                // The crown has about unit world scale, so these are close to world units.
                Vector3 space = side * 0.12f + Vector3.up * 0.03f;
                GameObject twig = Piece(PrimitiveType.Cylinder, crown.transform,
                    bark, space, new Vector3(0.02f,
                        0.12f + 0.03f * (i % 2), 0.02f));
                // Each twig is tilted outward from vertical toward its own side. The 0.35 weight
                // gives about 19 degrees of lean.
                twig.transform.localRotation = Quaternion.FromToRotation(
                    Vector3.up, (Vector3.up + side * 0.35f).normalized);
                Piece(PrimitiveType.Cube, crown.transform, leaf,
                    side * 0.145f + Vector3.up * 0.10f,
                    new Vector3(0.05f, 0.02f, 0.04f));
            }
            RovInterop.Once("p73:owncrown", () => Plugin.Log.LogInfo(
                "P-VAMP-73: Greenwood's villagers wear Blóðætt's own branch crown."));
            return crown;
        }

        // A primitive without its collider, with the given material.
        private static GameObject Piece(PrimitiveType type, Transform parent,
            Material mat, Vector3 localPos, Vector3 worldSize)
        {
            // CreatePrimitive adds a collider, and it is destroyed at once, so the crown has no
            // physics.
            GameObject o = GameObject.CreatePrimitive(type);
            Collider col = o.GetComponent<Collider>();
            if (col != null)
                UnityEngine.Object.DestroyImmediate(col);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = localPos;
            // Sized in world units, whatever the parent's scale.
            Vector3 scale = parent.lossyScale;
            // Divided by the parent's lossy scale, so worldSize is the piece's size in world
            // units. A near-zero axis counts as 1.
            o.transform.localScale = new Vector3(worldSize.x / Safe(scale.x),
                worldSize.y / Safe(scale.y), worldSize.z / Safe(scale.z));
            Renderer r = o.GetComponent<Renderer>();
            if (r != null && mat != null)
                r.sharedMaterial = mat;
            return o;
        }

        // A near-zero scale is taken as one, so nothing divides by zero.
        private static float Safe(float v)
        {
            // Only magnitudes below 0.0001 are replaced. For example, 0.00005 becomes 1, while -2
            // stays -2.
            return Mathf.Abs(v) < 0.0001f
                ? 1f : v;
        }

        // The vanilla Wood item's material, cached.
        private static Material BarkMaterial()
        {
            if (_bark != null)
                return _bark;
            // Takes the first MeshRenderer, including inactive ones, of the Wood prefab. A null
            // result is not cached, so a later call looks again.
            GameObject wood = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("Wood") : null;
            MeshRenderer log = wood != null
                ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
            _bark = log != null ? log.sharedMaterial : null;
            return _bark;
        }

        private static void SetLayer(GameObject go, int layer)
        {
            // Includes inactive children, so every part of the crown changes layer.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        // ---- Races of Valheim's own visual methods, reflected -------------

        // A Races of Valheim method by name, cached - also when missing.
        private static MethodInfo RovMethod(
            string type, string name, params Type[] args)
        {
            string key = type + "." + name;
            MethodInfo cached;
            if (Methods.TryGetValue(key, out cached))
                return cached;
            // Gives null when RovInterop is not installed. The type is resolved by name and passed
            // to RovInterop.Method with the parameter types.
            cached = RovInterop.Installed
                ? RovInterop.Method(VgReflect.TypeByName(type), type, name, args) : null;
            // Null is cached as well, so a missing method is looked up once per session.
            Methods[key] = cached;
            return cached;
        }

        // A static field of Races of Valheim - null if it is absent. A config
        // entry is read for its value, any other field for what it holds.
        internal static object RovValue(string type, string field)
        {
            if (!RovInterop.Installed)
                return null;
            try
            {
                Type t = VgReflect.TypeByName(type);
                // HarmonyLib's AccessTools.Field also finds non-public fields. A type that cannot
                // be found gives null.
                FieldInfo f = t != null ? HarmonyLib.AccessTools.Field(t, field) : null;
                if (f == null || !f.IsStatic)   // A bare member, not an accessor
                    return null;
                object value = f.GetValue(null);
                ConfigEntryBase entry = value as ConfigEntryBase;
                // A BepInEx config entry gives its BoxedValue. Any other static field gives its
                // own value.
                return entry != null ? entry.BoxedValue : value;
            }
            catch
            {
                return null;   // A read lives inside another plugin's class
            }
        }

        /// <summary>
        /// Only a boxed float is accepted. A double, an int or null gives the fallback.
        /// </summary>
        private static float RovFloat(string type, string field, float fallback)
        {
            float def;
            object value = RovValue(type, field);
            if (value is float)
            {
                def = (float)value;
            }
            else
            {
                return fallback;
            }
            return def;
        }

        /// <summary>
        /// Only a boxed Vector3 is accepted. Anything else, or a missing field, gives the fallback.
        /// </summary>
        private static Vector3 RovVector(string type, string field, Vector3 fallback)
        {
            Vector3 def;
            object value = RovValue(type, field);
            if (value is Vector3)
            {
                def = (Vector3)value;
            }
            else
            {
                return fallback;
            }
            return def;
        }

        // A colour field as r, g, b - null if Races of Valheim is absent,
        // or the field is no colour.
        internal static float[] RovColour(string type, string field)
        {
            Color col;
            object value = RovValue(type, field);
            if (value is Color)
            {
                col = (Color)value;
            }
            else
            {
                return null;
            }
            // Alpha is dropped, so the array always has three entries: red, green and blue.
            return new float[] { col.r, col.g, col.b };
        }

        // A race's skin colour from Races of Valheim's config for that race.
        // Null if Races of Valheim is absent, or this is no race of its.
        internal static float[] RovSkin(string race)
        {
            // The race is matched without regard to case, so Trenta and Alfar each read SkinColor
            // from their own config type.
            if (string.Equals(race, SettlerLooks72.RaceTrenta, StringComparison.OrdinalIgnoreCase))
                return RovColour("RacesOfValheim.TrentaConfig", "SkinColor");
            if (string.Equals(race, SettlerLooks72.RaceAlfar, StringComparison.OrdinalIgnoreCase))
                return RovColour("RacesOfValheim.AlfarConfig", "SkinColor");
            return null;
        }

        // A Trenta's hair colour, for the same
        internal static float[] RovHair(string race)
        {
            // Only a Trenta has a hair colour here. Every other race gives null.
            if (!string.Equals(race, SettlerLooks72.RaceTrenta, StringComparison.OrdinalIgnoreCase))
                return null;
            return RovColour("RacesOfValheim.TrentaConfig", "HairColor");
        }

        // A failure inside the invoked method is what has meaning.
        private static string Inner(Exception e)
        {
            // MethodInfo.Invoke wraps a throw from the called method in TargetInvocationException.
            // The inner message is the one reported.
            TargetInvocationException wrapped = e as TargetInvocationException;
            Exception cause = wrapped != null && wrapped.InnerException != null
                ? wrapped.InnerException : e;
            return cause.Message;
        }

        // Logs which way the crown and the grey skin are made.
        internal static void LogWays()
        {
            try
            {
                // Reports ViaRov when the method resolves and Own when it does not. It uses the
                // same cache and ignores the off-flags set by later failures.
                RaceLookWay73 crown = RovMethod("RacesOfValheim.TrentaVisuals",
                    "ResolveCrownVisual") != null
                    ? RaceLookWay73.ViaRov : RaceLookWay73.Own;
                RaceLookWay73 grey = RovMethod("RacesOfValheim.AlfarVisuals",
                    "ApplyGreyTexture", typeof(VisEquipment), typeof(bool)) != null
                    ? RaceLookWay73.ViaRov : RaceLookWay73.Own;
                Plugin.Log.LogInfo(RaceLooks73.WayLine(crown, grey));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-73 race looks: " + e.Message);
            }
        }

        internal static void OnRagdoll(Component from, Ragdoll ragdoll)
        {
            // The look is copied only when the source has one and the ragdoll has VisEquipment but
            // no look yet, so a ragdoll is never given two.
            RaceLook73Game look = from != null
                ? from.GetComponent<RaceLook73Game>() : null;
            if (look == null || ragdoll == null
                || ragdoll.GetComponent<VisEquipment>() == null
                || ragdoll.GetComponent<RaceLook73Game>() != null)
                return;
            RaceLook73Game copy = ragdoll.gameObject.AddComponent<RaceLook73Game>();
            // AddComponent has already run Awake with the race of the ragdoll's prefab. This
            // assignment replaces it with the settler's race.
            copy.Race = look.Race;
        }
    }
}
