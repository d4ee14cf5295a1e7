using System.Collections.Generic;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>
    /// The world as the caravan director sees it: the places, the people on the road, the
    /// raiders, the saves and the messages. Ids are the game's object ids as text.
    /// </summary>
    public interface ICaravanWorld54
    {
        /// <summary>Game time in seconds.</summary>
        double Now { get; }
        float WaterLevel { get; }
        /// <summary>A roll in [0,1).</summary>
        double Random();
        IList<CaravanPlace54> Places();
        /// <summary>The flat distance to the nearest player's character.</summary>
        float NearestPlayer(float x, float z);
        float PlayerDistance(long player, float x, float z);
        float Height(float x, float z);
        IList<Street54> Streets(CaravanPlace54 p);
        double LastTrip(CaravanPlace54 p);
        void SetLastTrip(CaravanPlace54 p, double now);
        /// <summary>Keeps a home's packed trip text.</summary>
        void Save(long homeId, string packed);
        bool HasTrader(CaravanPlace54 p);
        void SetAway(CaravanPlace54 home, long tripId);
        /// <summary>Up to max settlers of the place who may go on the road.</summary>
        List<string> FreePeople(CaravanPlace54 p, int max);
        bool HasSeer(CaravanPlace54 p);
        int BiomeOf(CaravanPlace54 p);
        TradeStock43 StockOf(CaravanPlace54 p);
        string SpawnPack(CaravanPlace54 home, long tripId);
        List<string> SpawnRaiders(float x, float z, int count, long tripId);
        int RaidersAlive(IList<string> ids);
        void Despawn(string id);
        bool Alive(string id);
        /// <summary>Whether the body is near enough to a player to be simulated.</summary>
        bool Simulated(string id);
        float DistanceTo(string id, float x, float z);
        void MoveTo(string id, float x, float z, bool simulated);
        void SetTravel(string id, long tripId, int courierState, float fromX, float fromZ, float toX, float toZ);
        void Release(string id);
        void Warn(CaravanPlace54 p, string token);
        void MessageNear(float x, float z, float radius, string token);
        void History(long placeId, string token, params string[] args);
        void PayEscort(long player, int coins, int standing, long homeId, PlaceKind43 destKind);
        void EscortFailed(long player, PlaceKind43 destKind);
        void Log(string line);
    }

    /// <summary>A world that also sends the goods caravans.</summary>
    public interface IGoodsCaravanWorld54
    {
        bool SendGoods(CaravanPlace54 home, CaravanPlace54 dest, CaravanSettings54 s);
        int GoodsOnRoad();
    }

    /// <summary>A world with a wall clock beside game time.</summary>
    public interface IRealClock54
    {
        /// <summary>Wall-clock seconds.</summary>
        double RealNow { get; }
    }
}
