/*
 * Declares a guard action, None or Remove, and a step carrying the action, a count and a message.
 */
using System;
namespace ZaltaVel.Logic {
    public enum LegendsGuardAction { None, Remove }
    public struct LegendsGuardStep { public LegendsGuardAction Action; public int Removed; public string Message; }
}
