/*
 * Declares admin event kinds and the verdicts an admin event request can get.
 */
namespace ZaltaVel.Logic {
    public enum AdminEventKind { None, Named, Random }
    public enum AdminEventVerdict { Run, NotAdmin, Usage, UnknownEvent, Refused }
}
