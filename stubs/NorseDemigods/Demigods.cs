// Stand-in for NorseDemigods' demigods: the demigods a character can follow (DemigodDefaults), the Demigod a character
// holds (a component on its Player, set up and revoked, saved in the character's data), its abilities (each bound to
// a key and worked each frame for the local character; one may strike what is in front of its user and leave a status
// effect on the user), the cached demigod of the local character, and the rune stone menu (CustomUI) where a character
// picks and confirms its demigod.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NorseDemigods
{
    /// <summary>One demigod as the mod defines it: its name and its ability (used with the configured ability key).</summary>
    public class DemigodDefaults
    {
        public string Name { get; set; }
        public string AbilityName { get; set; }
        /// <summary>Health the ability gives back to its user.</summary>
        public float AbilityHeal { get; set; }
        public float AbilityCooldown { get; set; }
        /// <summary>Damage the ability deals to what is in front of its user (0: it strikes nothing).</summary>
        public float AbilityDamage { get; set; }
        /// <summary>The status effect the ability leaves on its user after it (null: none).</summary>
        public string AbilityEffect { get; set; }
    }

    /// <summary>The local character's demigod, kept while it holds one.</summary>
    public static class Cache
    {
        public static Demigod MyDemigod { get; set; }
    }

    /// <summary>One ability of a held demigod: its key pressed by the local character uses it, once per cooldown.</summary>
    public class DemigodAbility
    {
        /// <summary>How far in front of its user, and how wide either side of where the user faces, a strike reaches.</summary>
        public const float Reach = 4f;
        public const float HalfAngle = 45f;

        public Player Owner;
        public string Name;
        public KeyCode Key;
        public float Heal;
        public float Cooldown;
        public float Damage;
        public string Effect;
        private float _readyAt;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessAbilityInput()
        {
            if (Owner == null || Owner != Player.m_localPlayer || !Input.GetKeyDown(Key)) return;
            if (Time.time < _readyAt)
            {
                Owner.Message(MessageHud.MessageType.TopLeft, Name + " is not ready", 0, null, false);
                return;
            }
            Execute();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute()
        {
            _readyAt = Time.time + Cooldown;
            if (Damage > 0f) Strike();
            Owner.Heal(Heal);
            if (!string.IsNullOrEmpty(Effect)) Owner.GetSEMan().AddStatusEffect(Effect.GetStableHashCode(), true);
            Owner.Message(MessageHud.MessageType.TopLeft, Name, 0, null, false);
        }

        /// <summary>The nearest other living character within reach in front of the user takes the ability's damage, dealt by the user.</summary>
        private void Strike()
        {
            Character target = null;
            float nearest = Reach;
            foreach (Character c in Character.GetAllCharacters())
            {
                Vector3 to = c.transform.position - Owner.transform.position;
                to.y = 0f;
                if (c == Owner || c.IsDead() || to.magnitude > nearest || Vector3.Angle(Owner.transform.forward, to) > HalfAngle) continue;
                target = c;
                nearest = to.magnitude;
            }
            if (target == null) return;
            var hit = new HitData();
            hit.m_damage.m_damage = Damage;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - Owner.transform.position).normalized;
            hit.SetAttacker(Owner);
            float health = target.GetHealth();
            target.Damage(hit);
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "NorseDemigods: {0} strikes {1} for {2:0.##}.", Name, Utils.GetPrefabName(target.gameObject), health - target.GetHealth()));
        }
    }

    /// <summary>The demigod a character holds, on its Player.</summary>
    public class Demigod : MonoBehaviour
    {
        /// <summary>The character data keys the held demigod and its standing are saved under.</summary>
        public const string SaveKey = "NorseDemigods_Demigod";
        public const string LevelKey = "NorseDemigods_Level";

        private static readonly List<DemigodDefaults> s_defaults = new List<DemigodDefaults>
        {
            new DemigodDefaults { Name = "Brokkr", AbilityName = "Forge Blessing", AbilityHeal = 10f, AbilityCooldown = 60f },
            new DemigodDefaults { Name = "Eir", AbilityName = "Healing Light", AbilityHeal = 40f, AbilityCooldown = 30f },
            new DemigodDefaults { Name = "Fenrir", AbilityName = "Wolf's Hunger", AbilityHeal = 15f, AbilityCooldown = 45f },
            new DemigodDefaults { Name = "Freyja", AbilityName = "Falcon Cloak", AbilityHeal = 20f, AbilityCooldown = 45f },
            new DemigodDefaults { Name = "Hel", AbilityName = "Grave Chill", AbilityHeal = 15f, AbilityCooldown = 45f, AbilityDamage = 4f },
            new DemigodDefaults { Name = "Hraesvelgr", AbilityName = "Corpse Wind", AbilityHeal = 10f, AbilityCooldown = 45f },
            new DemigodDefaults { Name = "Kvasir", AbilityName = "Mead of Wisdom", AbilityHeal = 25f, AbilityCooldown = 40f },
            new DemigodDefaults { Name = "Njord", AbilityName = "Calm Waters", AbilityHeal = 20f, AbilityCooldown = 45f },
            new DemigodDefaults { Name = "Surtr", AbilityName = "Ember Heart", AbilityHeal = 10f, AbilityCooldown = 60f, AbilityDamage = 4f, AbilityEffect = NorseDemigodsPlugin.DrainBloodEffect },
            new DemigodDefaults { Name = "Thor", AbilityName = "Thunder Call", AbilityHeal = 10f, AbilityCooldown = 60f },
            new DemigodDefaults { Name = "Ullr", AbilityName = "Hunter's Mark", AbilityHeal = 15f, AbilityCooldown = 45f },
        };

        /// <summary>Every demigod the mod offers.</summary>
        public static List<DemigodDefaults> DemigodDefaults { get { return s_defaults; } }

        public string DemigodName { get; private set; }

        public readonly List<DemigodAbility> Abilities = new List<DemigodAbility>();

        private void Update()
        {
            foreach (DemigodAbility a in Abilities) a.ProcessAbilityInput();
        }

        /// <summary>
        /// Makes the character a follower of the demigod: any demigod it held goes, the new one comes with its
        /// abilities and is saved in the character's data; noSaveData is true for a new choice, false when a saved one
        /// is given back. The Demigod set up, or null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Demigod SetupDemigod(Player player, DemigodDefaults defaults, bool noSaveData)
        {
            if (player == null || defaults == null) return null;
            Demigod held = player.GetComponent<Demigod>();
            if (held != null) DestroyImmediate(held);
            Demigod d = player.gameObject.AddComponent<Demigod>();
            d.DemigodName = defaults.Name;
            d.Abilities.Add(new DemigodAbility { Owner = player, Name = defaults.AbilityName, Key = NorseDemigodsPlugin.AbilityKey.Value, Heal = defaults.AbilityHeal, Cooldown = defaults.AbilityCooldown, Damage = defaults.AbilityDamage, Effect = defaults.AbilityEffect });
            player.m_customData[SaveKey] = defaults.Name;
            if (noSaveData) player.m_customData[LevelKey] = "1";
            if (player == Player.m_localPlayer) Cache.MyDemigod = d;
            Debug.Log("NorseDemigods: " + player.GetPlayerName() + " follows " + defaults.Name + (noSaveData ? " (new)" : " (saved)") + ".");
            if (noSaveData) player.Message(MessageHud.MessageType.Center, "You follow " + defaults.Name, 0, null, false);
            return d;
        }

        /// <summary>Takes the character's demigod away; a soft reset keeps its standing saved for a later demigod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RevokeDemigod(Player player, bool softReset)
        {
            if (player == null) return;
            Demigod held = player.GetComponent<Demigod>();
            string name = held != null ? held.DemigodName : null;
            if (held != null) DestroyImmediate(held);
            player.m_customData.Remove(SaveKey);
            if (!softReset) player.m_customData.Remove(LevelKey);
            if (player == Player.m_localPlayer) Cache.MyDemigod = null;
            Debug.Log("NorseDemigods: " + player.GetPlayerName() + " no longer follows " + (name ?? "a demigod") + (softReset ? " (soft reset)" : "") + ".");
        }

        /// <summary>The demigod saved in the character's data, set up again (as saved data).</summary>
        internal static void Restore(Player player)
        {
            if (!player.m_customData.TryGetValue(SaveKey, out string name)) return;
            DemigodDefaults defaults = s_defaults.Find(x => x.Name == name);
            if (defaults != null) SetupDemigod(player, defaults, false);
        }
    }

    /// <summary>The rune stone menu: the demigods listed, one highlighted, chosen, then confirmed.</summary>
    public static class CustomUI
    {
        public static bool MenuOpen { get; private set; }
        public static int Highlighted { get; set; }
        public static DemigodDefaults Chosen { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunestoneMenuOpen()
        {
            MenuOpen = true;
            Highlighted = 0;
            Chosen = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunestoneMenuChooseDemigod()
        {
            if (!MenuOpen || Highlighted < 0 || Highlighted >= Demigod.DemigodDefaults.Count) return;
            Chosen = Demigod.DemigodDefaults[Highlighted];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunestoneMenuConfirmChoice()
        {
            if (!MenuOpen || Chosen == null || Player.m_localPlayer == null) return;
            Demigod.SetupDemigod(Player.m_localPlayer, Chosen, true);
            RunestoneMenuClose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunestoneMenuClose()
        {
            MenuOpen = false;
            Chosen = null;
        }

        /// <summary>The open menu: a button per demigod (a click chooses it), Confirm and Close.</summary>
        internal static void Draw()
        {
            if (!MenuOpen) return;
            List<DemigodDefaults> all = Demigod.DemigodDefaults;
            var box = new Rect(Screen.width / 2f - 160f, Screen.height / 2f - 40f - 20f * all.Count, 320f, 100f + 40f * all.Count);
            GUI.Box(box, Chosen != null ? "Follow " + Chosen.Name + "?" : "Choose your demigod");
            for (int i = 0; i < all.Count; i++)
            {
                if (GUI.Button(new Rect(box.x + 20f, box.y + 30f + 40f * i, box.width - 40f, 34f), all[i].Name + ": " + all[i].AbilityName))
                {
                    Highlighted = i;
                    RunestoneMenuChooseDemigod();
                }
            }
            float y = box.y + 30f + 40f * all.Count;
            if (GUI.Button(new Rect(box.x + 20f, y, 130f, 34f), "Confirm")) RunestoneMenuConfirmChoice();
            if (GUI.Button(new Rect(box.x + 170f, y, 130f, 34f), "Close")) RunestoneMenuClose();
        }
    }
}
