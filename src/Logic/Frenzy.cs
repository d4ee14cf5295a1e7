/*
 * Declares frenzy actions, end causes and steps; each enum starts, and so defaults, at None.
 */
namespace ZaltaVel.Logic {
    public enum FrenzyAction { None, Attack, Bite, Move, Build, Craft, Portal, Door, Chest, Trade, Eat, Drink, Interact, Inventory }
    public enum FrenzyEnd { None, Timeout, Fed, Interrupted, Admin }
    public enum FrenzyStep { None, Begin, End }
}
