// Stand-in for the Races of Valheim mod's BepInEx plug-in (com.nandor.racesofvalheim 1.6.12): each character's race,
// kept in the character's own data and on its body's ZDO; the race picker (one select method per race, built as a
// menu of race buttons) that gives a raceless character its race; the reset; and, when the local character spawns,
// the starter Race Menu Ward placed at the spawn.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RacesOfValheim
{
    [BepInPlugin("com.nandor.racesofvalheim", "Races of Valheim", "1.6.12")]
    [BepInDependency("com.jotunn.jotunn")]
    public class RacesOfValheim : BaseUnityPlugin
    {
        /// <summary>The races, in the picker's order.</summary>
        public static readonly string[] Races =
        {
            "Human", "Fenrir", "Skadi", "Skeleton", "Aswid",
            "Furling", "Trol", "Draugh", "Dvergar", "Sverm", "Alfar", "Trenta"
        };

        /// <summary>The character data and ZDO key the race is kept under.</summary>
        public const string RaceKey = "RacesOfValheim_Race";

        public static RacesOfValheim Instance;

        public GameObject raceSelectionMenu;

        private Player _spawned;

        private void Awake()
        {
            Instance = this;
            RaceMenuWard.Register();
            ResetRaceCommand.Register();
        }

        /// <summary>A newly spawned local character: its race is put on its body, and the starter ward is placed.</summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p == _spawned) return;
            _spawned = p;
            string race = RaceRadial.RaceOf(p);
            if (!string.IsNullOrEmpty(race)) Store(p, race);
            RaceMenuWard.TryPlaceAtSpawn();
        }

        internal static void Store(Player p, string race)
        {
            if (string.IsNullOrEmpty(race)) p.m_customData.Remove(RaceKey);
            else p.m_customData[RaceKey] = race;
            if (p.m_nview != null && p.m_nview.IsValid()) p.m_nview.GetZDO().Set(RaceKey, race ?? "");
        }

        /// <summary>Takes the local character's race away, so the picker can give it another.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetRace()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string before = RaceRadial.RaceOf(p);
            Store(p, null);
            Debug.Log("Races of Valheim: " + p.GetPlayerName() + "'s race reset (was " + (string.IsNullOrEmpty(before) ? "none" : before) + ").");
            p.Message(MessageHud.MessageType.Center, "Your race was reset", 0, null, false);
        }

        /// <summary>Gives the local character the race, when it has none yet; closes the picker.</summary>
        private void Pick(string race)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string current = RaceRadial.RaceOf(p);
            if (!string.IsNullOrEmpty(current))
            {
                p.Message(MessageHud.MessageType.Center, "You already are " + current, 0, null, false);
                return;
            }
            Store(p, race);
            if (raceSelectionMenu != null) raceSelectionMenu.SetActive(false);
            Debug.Log("Races of Valheim: " + p.GetPlayerName() + " is now " + race + ".");
            p.Message(MessageHud.MessageType.Center, "You are now " + race, 0, null, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectHuman() { Pick("Human"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectFenrir() { Pick("Fenrir"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectSkadi() { Pick("Skadi"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectSkeleton() { Pick("Skeleton"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectAswid() { Pick("Aswid"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectFurling() { Pick("Furling"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectTrol() { Pick("Trol"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectDraugh() { Pick("Draugh"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectDvergar() { Pick("Dvergar"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectSverm() { Pick("Sverm"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectAlfar() { Pick("Alfar"); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectTrenta() { Pick("Trenta"); }

        /// <summary>Opens the race picker: a menu with one button per race, each calling that race's select method.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowRaceSelectionMenu()
        {
            if (raceSelectionMenu == null)
            {
                raceSelectionMenu = new GameObject("RaceSelectionMenu", typeof(RectTransform));
                DontDestroyOnLoad(raceSelectionMenu);
                for (int i = 0; i < Races.Length; i++)
                {
                    var select = (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), this, "Select" + Races[i]);
                    CreateRaceButton(Races[i], Races[i], new Vector2(0f, -44f * i), null, raceSelectionMenu.transform, select);
                }
            }
            raceSelectionMenu.SetActive(true);
        }

        /// <summary>One race button under the parent: its label, its place and what a click does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject CreateRaceButton(string raceId, string label, Vector2 position, Sprite icon, Transform parent, UnityAction onClick)
        {
            var go = new GameObject("RaceButton_" + raceId, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).anchoredPosition = position;
            Image image = go.AddComponent<Image>();
            image.sprite = icon;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null) button.onClick.AddListener(onClick);
            var text = new GameObject("Label", typeof(RectTransform));
            text.transform.SetParent(go.transform, false);
            text.AddComponent<Text>().text = label;
            return go;
        }
    }

    /// <summary>The race readers: the race a character holds, null when none.</summary>
    public static class RaceRadial
    {
        public static string RaceOf(Player p)
        {
            if (p == null) return null;
            string race = null;
            if (p.m_nview != null && p.m_nview.IsValid()) race = p.m_nview.GetZDO().GetString(RacesOfValheim.RaceKey, "");
            if (string.IsNullOrEmpty(race)) p.m_customData.TryGetValue(RacesOfValheim.RaceKey, out race);
            return string.IsNullOrEmpty(race) ? null : race;
        }
    }

    /// <summary>The claws a race fights with follow the race the character holds.</summary>
    public static class RaceClawSet
    {
        public static string GetRace(Player p)
        {
            return RaceRadial.RaceOf(p);
        }
    }
}
