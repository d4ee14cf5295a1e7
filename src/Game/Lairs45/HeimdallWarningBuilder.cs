/*
 * Declares a delegate that takes an ElderDef and returns a bool plus an out string line.
 */
using ZaltaVel.Logic;
namespace ZaltaVel.Game.Lairs45 {
    internal delegate bool LairBuilder45(ElderDef def, out string line);
}
