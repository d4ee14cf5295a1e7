/*
 * Thin forwarders that hand a settlement history entry, keyed by settlement id, anchor ZDO or
 * world position, to the matching VgServer method and return its result; AddOncePerDay differs
 * from AddAt only by passing true as a final argument.
 */
using UnityEngine;

namespace ZaltaVel.Game
{
    internal static class SettlementHistory53
    {
        internal static bool Add(long settlementId, long day, string tokenKey, params string[] args) => VgServer.HistoryAdd53_4(settlementId, day, tokenKey, args);
        internal static bool Add(ZDO anchor, long day, string tokenKey, params string[] args) => VgServer.HistoryAdd53_4(anchor, day, tokenKey, args);
        internal static bool AddAt(Vector3 at, long day, string tokenKey, params string[] args) => VgServer.HistoryAddAt53_4(at, day, tokenKey, args);
        internal static bool AddOncePerDay(Vector3 at, long day, string tokenKey, params string[] args) => VgServer.HistoryAddAt53_4(at, day, tokenKey, args, true);
    }
}
