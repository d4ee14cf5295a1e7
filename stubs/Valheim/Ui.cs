// Stand-in for the game: the screens and input (Hud, MessageHud, InventoryGui, StoreGui, Minimap,
// Menu, GameCamera, ZInput, key settings). Nothing is drawn; messages are collected.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
}

public class MessageHud : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
}

public class StoreGui : MonoBehaviour
{
}

public class Minimap : MonoBehaviour
{
}

public class Menu : MonoBehaviour
{
}

public class GameCamera : MonoBehaviour
{
}

public class ZInput
{
}

namespace Valheim.SettingsGui
{
    public class KeyboardMouseSettings : MonoBehaviour
    {
    }
}
