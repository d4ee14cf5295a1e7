// Stand-in for Vampirizm's HUD parts: the blood bar under the health panel and the ability icons, each a
// component on the game's HUD with its own root object (drawing is not rebuilt).
using UnityEngine;

namespace Vampirizm.UI
{
    public class BloodHud : MonoBehaviour
    {
        private Transform _root;

        private void Awake()
        {
            Hud hud = GetComponent<Hud>();
            _root = new GameObject("VampirizmBloodBar").transform;
            if (hud != null && hud.m_healthPanel != null) _root.SetParent(hud.m_healthPanel, false);
        }
    }

    public class AbilityHud : MonoBehaviour
    {
        private Transform _root;

        private void Awake()
        {
            Hud hud = GetComponent<Hud>();
            _root = new GameObject("VampirizmAbilities").transform;
            if (hud != null && hud.m_rootObject != null) _root.SetParent(hud.m_rootObject.transform, false);
        }
    }
}
