using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Admin29; // P29: hover reasons for the panel buttons and for item chips the player can't grant

/// <summary>Attached to every item chip: when the chip's item can't be granted, the chip
/// turns non-interactable and its hover shows why.</summary>
internal sealed class PanelItemHint29 : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Starts empty, so a chip whose Start returns early shows no hint on hover.
    /// </summary>
    private string _reason = "";

    private void Start()
    {
        var dd = GetComponentInParent<Dropdown>();
        // A chip outside any Dropdown stays interactable and shows no hint.
        if (dd == null)
        {
            return;
        }
        // Recover this chip's index from its name ("Item 37: Thunderstone").
        var name = gameObject.name;
        var colon = name.IndexOf(':');
        // For "Item 37: Thunderstone" the colon is at index 7, so Substring(5, 2) gives "37".
        // Names not in this form leave the chip as it is.
        if (!name.StartsWith("Item ", System.StringComparison.Ordinal)
            || colon < 0
            || !int.TryParse(
                name.Substring(5, colon - 5),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var i))
        {
            return;
        }
        // ItemOk sets _reason in both cases; only a refusal locks the toggle below.
        if (AdminPanelClient29.ItemOk(dd, i, out _reason))
        {
            return;
        }
        var toggle = GetComponent<Toggle>();
        if (toggle != null)
        {
            toggle.interactable = false;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_reason.Length > 0)
        {
            AdminPanelClient29.SetHint(_reason);
        }
    }

    /// <summary>
    /// Leaving always clears the hint, even when entering showed none.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData) => AdminPanelClient29.SetHint("");
}

/// <summary>Attached to an admin-panel button: on pointer-enter it shows the button's
/// reason as the panel's hint; on exit it clears the hint.</summary>
internal sealed class PanelButtonHint29 : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>The ready text the hover shows; empty shows nothing.</summary>
    internal string Reason = "";

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!string.IsNullOrEmpty(Reason))
        {
            AdminPanelClient29.SetHint(Reason);
        }
    }

    public void OnPointerExit(PointerEventData eventData) => AdminPanelClient29.SetHint("");
}
