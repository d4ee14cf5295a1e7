using System.Collections.Generic;

namespace ZaltaVel.Logic.Village57
{
    /// <summary>The world as the loot carriers see it: the camps, the carriers and the chests.</summary>
    public interface ILootWorld57
    {
        double Now { get; }
        CarryDirector57 Carry { get; }
        LootSettings57 LootSettings { get; }
        IList<Camp57> Camps();
        float NearestPlayer(float x, float z);
        bool Alive(string id);
        /// <summary>Whether the body is near enough to a player to be simulated.</summary>
        bool Simulated(string id);
        void Despawn(string id);
        /// <summary>The camp a raider came from, with its clan; null when unknown.</summary>
        string OriginOf(string raider, out string clan);
        bool PositionOf(string id, out float x, out float z);
        void SetCarry(string raider, string share, float speed);
        void ClearCarry(string raider, float campX, float campZ);
        void WalkTo(string raider, float x, float z);
        void PutAt(string raider, float x, float z);
        void Drop(float x, float z, string item, int count);
        bool ChestSpotOf(Camp57 camp, out ChestSpot57 spot);
        string EnsureChest(Camp57 camp, ChestSpot57 spot);
        bool ChestExists(string chest);
        void ShowLoot(string chest, string packed, string clan, bool freed);
        string LoadStore();
        void SaveStore(string text);
        void Log(string line);
    }
}
