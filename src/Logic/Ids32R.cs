/*
 * Holds the golem patrol route's storage key, RPC names and text keys, and maps a route outcome to
 * a message key. One Why overload turns a RouteCheck result into a message key. The other turns a
 * RouteAdd result into one. The too-far, too-long and too-many outcomes share the same keys in
 * both.
 */
namespace ZaltaVel.Logic
{
    /// <summary>
    /// 1.0.32 — the golem patrol route: its save key, its RPC names and its hint and message texts.
    /// </summary>
    public static class Ids32R
    {
        /// <summary>The key the route is stored under.</summary>
        public const string RouteKey = "vg_g_route";

        public const string RpcRouteSet = "VG_GolemRouteSet";
        public const string RpcRoutes   = "VG_GolemRoutes";

        /// <summary>
        /// The values starting with $ are text keys for the hint, button and message texts, not the
        /// shown wording itself.
        /// </summary>
        public const string HintEditing = "$vg_ui_p32_route_hint";
        public const string HintLine    = "$vg_ui_p32_route_line";
        public const string HintLoop    = "$vg_ui_p32_route_loop";
        public const string ButtonConfirm = "$vg_ui_p32_route_confirm";
        public const string ButtonCancel  = "$vg_ui_p32_route_cancel";
        public const string MsgCancelled  = "$vg_msg_p32_route_cancelled";
        public const string MsgSaved      = "$vg_msg_p32_route_saved";
        public const string MsgTooMany    = "$vg_msg_p32_route_too_many";
        public const string MsgTooLong    = "$vg_msg_p32_route_too_long";
        public const string MsgTooFar     = "$vg_msg_p32_route_too_far";
        public const string MsgBadPoint   = "$vg_msg_p32_route_bad_point";
        public const string MsgClosed     = "$vg_msg_p32_route_closed";

        /// <summary>
        /// Any RouteCheck value not listed here falls to MsgSaved, the success case included, so a
        /// new failure value without its own case would be reported as saved.
        /// </summary>
        public static string Why(RouteCheck c)
        {
            switch (c)
            {
                case RouteCheck.NotAPoint:      return MsgBadPoint;
                case RouteCheck.TooFarFromStart: return MsgTooFar;
                case RouteCheck.TooLong:        return MsgTooLong;
                case RouteCheck.TooManyPoints:  return MsgTooMany;
                default:                        return MsgSaved;
            }
        }

        /// <summary>
        /// An unlisted RouteAdd value, such as a point that was accepted, yields an empty string,
        /// meaning there is no message key to show.
        /// </summary>
        public static string Why(RouteAdd a)
        {
            switch (a)
            {
                case RouteAdd.AlreadyClosed:    return MsgClosed;
                case RouteAdd.TooFarFromStart:  return MsgTooFar;
                case RouteAdd.TooLong:          return MsgTooLong;
                case RouteAdd.TooManyPoints:    return MsgTooMany;
                default:                        return "";
            }
        }
    }
}
