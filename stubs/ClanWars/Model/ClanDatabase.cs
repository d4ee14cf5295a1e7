// Stand-in for ClanWars' clan database: the store of clans with its lookups and changes, loaded from and saved
// to the world's clan file.
using System;
using System.IO;
using System.Text.Json;
using ClanWars.Models;
using ClanWars.Server;

namespace ClanWars.Model
{
    public class ClanDatabase
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        private readonly string _path;

        public ClanStore Store = new ClanStore();
        // Changes not yet saved.
        public bool Dirty;
        // The file could not be read; nothing is written over it.
        public bool Unreadable { get; private set; }
        // The file is of a newer format than this version writes; nothing is written over it.
        public bool EconomicRecoveryRequired { get; private set; }
        // The last save of the inactivity marks failed.
        public bool InactivityPersistenceBlocked { get; private set; }

        public ClanDatabase(string path)
        {
            _path = path;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                SaveFile file = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path), Json);
                if (file == null || file.store == null) { Unreadable = true; return; }
                if (file.version > SaveFile.CurrentVersion) EconomicRecoveryRequired = true;
                Store = file.store;
            }
            catch (Exception) { Unreadable = true; }
        }

        // The clock clan times are kept in: Unix seconds.
        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public Clan ById(string id) => string.IsNullOrEmpty(id) ? null : Store.clans.Find(c => c != null && c.id == id);

        public Clan ByPlayer(long playerId) => playerId == 0L ? null : Store.clans.Find(c => c != null && c.Find(playerId) != null);

        public Clan ByTag(string tag) => string.IsNullOrEmpty(tag) ? null
            : Store.clans.Find(c => c != null && string.Equals(c.tag, tag, StringComparison.OrdinalIgnoreCase));

        // The clan wearing this colour and emblem, other than the one named.
        public Clan PairOwner(int colour, int emblem, string exceptId)
        {
            return Store.clans.Find(c => c != null && c.colour == colour && c.emblem == emblem && c.id != exceptId);
        }

        public Clan CreateClan(string tag, string name, long founder, string founderName, int colour, int emblem)
        {
            long now = Now();
            var clan = new Clan
            {
                id = Guid.NewGuid().ToString("N"),
                tag = tag ?? "",
                name = name ?? "",
                colour = colour,
                emblem = emblem,
                leaderSince = now,
                lastMemberActiveAt = now,
            };
            clan.members.Add(new ClanMember
            {
                playerId = founder, name = founderName ?? "", Rank = ClanRank.Leader,
                combatant = IsCombatant(founder), joinedAt = now, lastActiveAt = now,
            });
            Store.clans.Add(clan);
            Dirty = true;
            return clan;
        }

        public bool IsCombatant(long playerId) => Store.combatants != null && Store.combatants.Contains(playerId);

        public void MakeCombatant(long playerId)
        {
            if (IsCombatant(playerId)) return;
            Store.combatants.Add(playerId);
            foreach (Clan c in Store.clans)
            {
                ClanMember m = c.Find(playerId);
                if (m != null) m.combatant = true;
            }
            Dirty = true;
        }

        public void BreakAlliance(Clan a, Clan b)
        {
            if (a == null || b == null) return;
            a.allies.Remove(b.id); b.allies.Remove(a.id);
            a.allyProposals.Remove(b.id); b.allyProposals.Remove(a.id);
            Dirty = true;
        }

        // Clan wards a clan may place.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int WardLimit(Clan clan)
        {
            return ModConfig.Int(ModConfig.WardLimit, 3);
        }

        // Writes the store when it changed (or always, when forced); false when it could not be written.
        public bool Save(bool force)
        {
            if (!Dirty && !force) return true;
            if (Unreadable || EconomicRecoveryRequired || string.IsNullOrEmpty(_path)) return false;
            WorldSaveContext.Enter();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(new SaveFile { store = Store }, Json));
                File.Copy(tmp, _path, true);
                File.Delete(tmp);
                Dirty = false;
                return true;
            }
            catch (Exception) { return false; }
            finally { WorldSaveContext.Exit(); }
        }

        // Saves the inactivity marks (kept with the store).
        public bool SaveInactivityState()
        {
            bool ok = Save(true);
            InactivityPersistenceBlocked = !ok;
            return ok;
        }
    }
}
