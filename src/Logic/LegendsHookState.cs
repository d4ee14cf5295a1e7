/*
 * How a hook install ended: installed, skipped for a missing mod or member, or failed.
 */
namespace ZaltaVel.Logic {
    public enum LegendsHookState { Installed, SkippedModMissing, SkippedMemberMissing, Failed }
}
