/*
 * Turns a tombstone-like object into a delayed ash pile on screen. Awake hides its mesh and
 * skinned-mesh renderers and records the start time. On its first Update it reads the ash tier
 * from the networked ZDO and builds a hidden pile of lumps from the Coal prefab's mesh. Each later
 * Update waits until FinalDeath28.CrumbleSeconds(tier) have passed since Awake, then reveals the
 * pile, or the original renderers if no pile could be built. For the Dust tier it also plays the
 * player's ragdoll remove effect. Once revealed, Update returns at once on every later frame.
 */
using System;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Torpor28Game
{
    internal sealed class AshPileLook28 : MonoBehaviour
    {
        private ZNetView _view;
        /// <summary>
        /// Time.time at Awake; the crumble delay is measured from this moment.
        /// </summary>
        private float _born;
        /// <summary>
        /// Guards BuildPile so it runs only on the first Update.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Set when the pile is revealed; after that Update does nothing.
        /// </summary>
        private bool _shown;
        private GameObject _pile;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _born = Time.time;
            // Passing true includes inactive children. Only mesh and skinned-mesh renderers are
            // hidden; other renderer kinds, such as particle renderers, keep their state.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    r.enabled = false;
                }
            }
        }

        private void Update()
        {
            if (_shown)
            {
                return;
            }
            // If the view is invalid the ZDO is null, and the tier falls back to the value 1.
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            AshTier tier = (AshTier)(zdo != null ? zdo.GetInt("vg_ash_tier", 1) : 1);
            // The pile is built from the tier read on this first frame. A later tier change alters
            // the delay, which is re-read every frame, but does not rebuild the lumps.
            if (!_built)
            {
                _built = true;
                _pile = BuildPile(tier);
                if (_pile != null)
                {
                    _pile.SetActive(false);
                }
            }
            // Example: Awake at t=100 and CrumbleSeconds returning 3 keep everything hidden until
            // Time.time reaches 103.
            if (Time.time - _born < FinalDeath28.CrumbleSeconds(tier))
            {
                return;
            }
            _shown = true;
            if (_pile != null)
            {
                _pile.SetActive(true);
            }
            else
            {
                // If BuildPile returned null, the renderers hidden in Awake are shown again, so
                // the object still becomes visible.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r is MeshRenderer || r is SkinnedMeshRenderer)
                    {
                        r.enabled = true;
                    }
                }
            }
            if (tier == AshTier.Dust)
            {
                Crumble();
            }
        }

        private GameObject BuildPile(AshTier tier)
        {
            // Borrows the mesh and materials of the first MeshFilter with a mesh in the Coal
            // prefab. If there is none, null is returned and Update falls back to the original
            // renderers.
            GameObject src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Coal") : null;
            MeshFilter sampleMf = src != null ? src.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.sharedMesh != null) : null;
            MeshRenderer sample = sampleMf != null ? sampleMf.GetComponent<MeshRenderer>() : null;
            if (sampleMf == null || sample == null)
            {
                return null;
            }

            GameObject root = new GameObject("vg_ash_pile_visual");
            root.transform.SetParent(transform, false);
            float scale = FinalDeath28.PileScale(tier);
            // Dust piles get 3 lumps; every other tier gets 7.
            int lumps = tier == AshTier.Dust ? 3 : 7;
            // Seeding with the instance ID gives each pile object its own lump layout.
            System.Random rng = new System.Random(GetInstanceID());
            for (int i = 0; i < lumps; i++)
            {
                GameObject lump = new GameObject("lump");
                lump.transform.SetParent(root.transform, false);
                float a = (float)(rng.NextDouble() * Math.PI * 2.0);
                // Lumps lie on a disc of radius up to 0.35 × scale, raised 0.05 × scale above the
                // pile origin.
                float r = (float)rng.NextDouble() * 0.35f * scale;
                lump.transform.localPosition = new Vector3(Mathf.Cos(a) * r, 0.05f * scale, Mathf.Sin(a) * r);
                lump.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, 0f);
                // Example: with scale 1, each lump is 1.6 to 2.6 times the size of the borrowed
                // mesh.
                lump.transform.localScale = Vector3.one * (1.6f + (float)rng.NextDouble()) * scale;
                lump.AddComponent<MeshFilter>().sharedMesh = sampleMf.sharedMesh;
                Renderer lr = lump.AddComponent<MeshRenderer>();
                lr.sharedMaterials = sample.sharedMaterials;
                // A property block tints each lump without changing the shared Coal materials:
                // lighter grey for Dust, darker grey for other tiers.
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", tier == AshTier.Dust
                    ? new Color(0.75f, 0.73f, 0.70f)
                    : new Color(0.45f, 0.44f, 0.42f));
                lr.SetPropertyBlock(block);
            }
            return root;
        }

        private void Crumble()
        {
            try
            {
                // Finds the first death-effect entry of the Player prefab whose prefab carries a
                // Ragdoll with a remove effect, and plays that effect once at the pile. Any
                // exception is swallowed, so a missing effect only skips the visual.
                Player self = ZNetScene.instance?.GetPrefab("Player")?.GetComponent<Player>();
                if (self == null || self.m_deathEffects == null)
                {
                    return;
                }
                foreach (EffectList.EffectData fx in self.m_deathEffects.m_effectPrefabs)
                {
                    Ragdoll doll = fx?.m_prefab != null ? fx.m_prefab.GetComponent<Ragdoll>() : null;
                    if (doll != null && doll.m_removeEffect != null)
                    {
                        doll.m_removeEffect.Create(transform.position, Quaternion.identity);
                        return;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
