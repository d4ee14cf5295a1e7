/*
 * Gives a settler a look chosen from its network identity and race, applied once by the owning
 * peer in Start and recorded in the ZDO so later loads skip it. The pick is seeded from the two
 * parts of the ZDO uid, so every caller of LookOf for the same object gets the same look, and
 * Apply pushes it onto VisEquipment.
 */
using System;
using UnityEngine;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Npcs
{
    internal sealed class SettlerLook72Game : MonoBehaviour
    {
        internal const string AppliedKey = "vg_p72_look";

        private void Start()
        {
            ZNetView nview = GetComponent<ZNetView>();
            // Start runs once, so an instance that is not the owner or not yet valid here never
            // applies the look itself.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            if (!zdo.GetBool(AppliedKey, false))
            {
                Apply(GetComponent<VisEquipment>(), LookOf(zdo, RaceOf(this)));
                zdo.Set(AppliedKey, true);
            }
        }

        internal static SettlerLook72 LookOf(ZDO zdo)
        {
            return LookOf(zdo, SettlerLooks72.RaceHuman);
        }

        internal static SettlerLook72 LookOf(ZDO zdo, string race)
        {
            // A null ZDO yields a default look instead of a seeded pick.
            return (zdo == null) ? new SettlerLook72() : RaceLooks73.Pick(SettlerLooks72.Seed(zdo.m_uid.UserID, zdo.m_uid.ID), race, RaceLook73Game.RovSkin(race), RaceLook73Game.RovHair(race));
        }

        internal static string RaceOf(Component c)
        {
            RaceLook73Game raceLook = ((c != null) ? c.GetComponent<RaceLook73Game>() : null);
            if (raceLook != null && !string.IsNullOrEmpty(raceLook.Race))
            {
                return raceLook.Race;
            }
            // Falls back to human when the component is missing or its race is empty.
            return SettlerLooks72.RaceHuman;
        }

        internal static void Apply(VisEquipment vis, SettlerLook72 look)
        {
            if (!(vis == null) && look != null)
            {
                try
                {
                    vis.SetModel(look.Model);
                    // Empty hair or beard names are passed as item hash 0.
                    vis.SetHairItem(string.IsNullOrEmpty(look.Hair) ? 0 : look.Hair.GetStableHashCode());
                    vis.SetBeardItem(string.IsNullOrEmpty(look.Beard) ? 0 : look.Beard.GetStableHashCode());
                    vis.SetHairColor(new Vector3(look.HairColor[0], look.HairColor[1], look.HairColor[2]));
                    vis.SetSkinColor(new Vector3(look.SkinColor[0], look.SkinColor[1], look.SkinColor[2]));
                }
                catch (Exception x)
                {
                    Plugin.Log.LogWarning($"Settler look not applied: {x.Message}");
                }
            }
        }
    }
}
