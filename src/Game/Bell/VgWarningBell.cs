using UnityEngine;

namespace ZaltaVel.Game.Bell
{
    /// <summary>
    /// Attached to every VG_WarningBell. Its only job is to tell BellServer "a bell exists", so a fresh
    /// bell joins the known set without waiting for the next world scan.
    /// </summary>
    internal sealed class VgWarningBell : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                // Only the server tracks bells. A bell whose ZDO is not valid yet is skipped here
                // and is found by the next world scan.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }

                ZNetView view = GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null)
                {
                    BellServer.Note(zdo.m_uid);
                }
            }
            catch { /* a component that attaches before ZDO is ready still counts at the next scan */ }
        }
    }
}
