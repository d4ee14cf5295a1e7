/*
 * Which side a kit belongs to, with None as the default.
 */
namespace ZaltaVel.Logic {
    public enum KitSide { None, Vampire, Hunter }
}
