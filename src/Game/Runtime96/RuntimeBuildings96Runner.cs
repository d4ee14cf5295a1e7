/*
 * Polls every 2 seconds of unscaled time while a network instance exists. The first time
 * RuntimeBuildings96Game.Ready holds, it starts a full pass, then only-new passes whenever the
 * lists are marked changed. Leaving the world clears its flags and resets the game-side state, so
 * the next world is checked from the start.
 */
using UnityEngine;

namespace ZaltaVel.Game.Runtime96;

internal sealed class RuntimeBuildings96Runner : MonoBehaviour
{
    private bool _inWorld;

    private bool _checked;

    private float _next;

    private void Update()
    {
        try
        {
            if ((Object)ZNet.instance == (Object)null)
            {
                if (_inWorld)
                {
                    _inWorld = false;
                    _checked = false;
                    RuntimeBuildings96Game.Reset();
                }
                return;
            }
            _inWorld = true;
            float unscaledTime = Time.unscaledTime;
            if (!(unscaledTime < _next))
            {
                // The next poll time is set before Ready is tested, so a world that is not ready
                // yet is polled again 2 s later rather than every frame.
                _next = unscaledTime + 2f;
                if (RuntimeBuildings96Game.Ready())
                {
                    if (!_checked)
                    {
                        _checked = true;
                        RuntimeBuildings96Game.Start(onlyNew: false);
                    }
                    else if (RuntimeBuildings96Game.ListsDirty)
                    {
                        RuntimeBuildings96Game.Start(onlyNew: true);
                    }
                }
            }
        }
        catch
        {
        }
    }
}
