// Stand-in for ClanWars' clan banner, a piece sold in the clan store.
using UnityEngine;

namespace ClanWars.Store
{
    public class ClanBanner : MonoBehaviour
    {
        public static bool Is(GameObject go) => go != null && go.GetComponent<ClanBanner>() != null;
    }
}
