// Stand-in for the game: build pieces and the world objects a player interacts with (pieces,
// tables, wear, containers, doors, beds, tombstones, traders, altars, stands, portals, wards,
// stations, spawners, projectiles).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
}

public interface Interactable
{
}

public class Piece : MonoBehaviour
{
}

public class PieceTable : ScriptableObject
{
}

public class WearNTear : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}

public class Door : MonoBehaviour
{
}

public class Bed : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}

public class Trader : MonoBehaviour
{
}

public class OfferingBowl : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
}

public class Vegvisir : MonoBehaviour
{
}

public class Teleport : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
}

public class Fermenter : MonoBehaviour
{
}

public class CookingStation : MonoBehaviour
{
}

public class Beehive : MonoBehaviour
{
}

public class Turret : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class CreatureSpawner : MonoBehaviour
{
}

public class SpawnArea : MonoBehaviour
{
}

public class Projectile : MonoBehaviour
{
}

public class Aoe : MonoBehaviour
{
}

public class SmokeSpawner : MonoBehaviour
{
}
