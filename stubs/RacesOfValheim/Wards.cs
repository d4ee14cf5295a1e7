// Stand-in for Races of Valheim's Race Menu Ward (a piece in the hammer's build menu, placed once at a new character's
// spawn, that opens the race picker when used), its window, and the console command that resets one's race.
using System.Runtime.CompilerServices;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public static class RaceMenuWard
    {
        public const string Prefab = "RaceMenuWard";

        /// <summary>Adds the ward to the hammer's build menu once the game's prefabs are there.</summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
        }

        private static void AddPiece()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(Prefab);
            prefab.AddComponent<Piece>();
            prefab.AddComponent<RaceMenuWardBehavior>();
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig { Name = "$piece_racemenuward", PieceTable = "Hammer" }));
        }

        /// <summary>Places a ward beside the local character unless one already stands within 20 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryPlaceAtSpawn()
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            if (p == null || prefab == null) return;
            foreach (RaceMenuWardBehavior w in Object.FindObjectsOfType<RaceMenuWardBehavior>())
                if (Vector3.Distance(w.transform.position, p.transform.position) < 20f) return;
            Object.Instantiate(prefab, p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            Debug.Log("Races of Valheim: a Race Menu Ward placed at " + p.GetPlayerName() + "'s spawn.");
        }
    }

    /// <summary>The ward itself: using it opens the race window.</summary>
    public class RaceMenuWardBehavior : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText() { return "Race Menu Ward\n[<color=yellow><b>$KEY_Use</b></color>] Choose your race"; }

        public string GetHoverName() { return "Race Menu Ward"; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || user != Player.m_localPlayer) return false;
            RaceMenuWardUI.Show();
            return true;
        }

        /// <summary>The ward takes no items.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    /// <summary>The ward's window: the race picker.</summary>
    public static class RaceMenuWardUI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Show()
        {
            if (RacesOfValheim.Instance != null) RacesOfValheim.Instance.ShowRaceSelectionMenu();
        }
    }

    /// <summary>The console command resetrace: takes the local character's race away.</summary>
    public class ResetRaceCommand
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand("resetrace", "Races of Valheim: reset your race", args => new ResetRaceCommand().Run(args.Args));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            RacesOfValheim.ResetRace();
            global::Console.instance?.Print("Race reset.");
        }
    }
}
