using System.Collections.Generic;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>A notice-board job's kind as packed; 0 is none and never read back.</summary>
    public enum WorkJobKind55_3
    {
        None,
        Bring,
        Guard,
        Clear,
    }

    /// <summary>A job's state as packed: 0 and 1 are still open.</summary>
    public enum WorkJobState55_3
    {
        Scheduled = 0,
        Running = 1,
        Done = 2,
        Failed = 3,
    }

    /// <summary>How a job ended for one taker, as sent to the taker.</summary>
    public enum WorkJobEnd55_3
    {
        Paid = 0,
        Failed = 1,
        DoneByOther = 2,
        Expired = 3,
    }

    /// <summary>Whether a player may take a job or hand it in.</summary>
    public enum WorkJobVerdict55_3
    {
        Ok,
        NoJob,
        TooFar,
        Shunned,
        Closed,
        AlreadyTaken,
        Full,
        NotTaker,
        NotVisited,
        NoGoods,
        Busy,
    }

    /// <summary>How a caravan's pack animal moves.</summary>
    public enum PackFollow55
    {
        None,
        Follow,
        Walk,
    }

    /// <summary>
    /// The world as the work director sees it: the work sites and their workers, the clock, the
    /// stores, the saved ledger and job, the monsters of a clearing job and the takers' pay.
    /// </summary>
    public interface IWorkWorld55_3
    {
        /// <summary>Game time in seconds.</summary>
        double Now { get; }
        double DayLength { get; }
        long Day(double t);
        /// <summary>The fraction of the day at time t.</summary>
        float Visible(double t);
        /// <summary>A roll in [0,1).</summary>
        double Random();
        IList<WorkSite55_3> Sites();
        float NearestPlayer(float x, float z);
        float PlayerDistance(long player, float x, float z);
        string PlayerName(long player);
        IList<Worker55_3> Workers(WorkSite55_3 site);
        bool WorkerAlive(string id);
        void SetKind(string id, string kind);
        void Walk(string id, float x, float z, bool home);
        void AddFood(WorkSite55_3 site, float amount);
        bool DeliverChain(WorkSite55_3 site, string good, int units);
        void AddStock(WorkSite55_3 site, string item, int count);
        string LoadLedger(WorkSite55_3 site);
        void SaveLedger(WorkSite55_3 site, string packed);
        string LoadJob(WorkSite55_3 site);
        void SaveJob(WorkSite55_3 site, string packed);
        void History(WorkSite55_3 site, string token, params string[] args);
        List<string> SpawnMonsters(WorkSite55_3 site, string prefab, int count, float x, float z, long jobId);
        bool MonsterAlive(string id);
        /// <summary>A taker picked up a bring job's goods.</summary>
        void Load(long player, long jobId, string item, int count);
        /// <summary>Ends a job for one taker; reason is a <see cref="WorkJobEnd55_3"/>.</summary>
        void End(WorkSite55_3 site, long player, long jobId, bool paid, int coins, int standing, int reason);
        void Log(string line);
    }
}
