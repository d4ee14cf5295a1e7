/*
 * Declares armor set, craft check, side, slot and tier enums, plus GearMirror's bonus floats and
 * MistWard flag; GearTier runs from Meadows to DeepNorth as 0 to 7.
 */
namespace ZaltaVel.Logic {
    public enum GearArmorSet { Main, Root }
    public enum GearCraftCheck { Ok, NotGear, VampiresOnly, HumansOnly, GenerationTooWeak }
    public struct GearMirror { // vampire-scale bonuses and garlic fraction
        public float DrainReduction, VsVampireBonus, SilverStrike, GarlicBoost;
        public bool MistWard;
    }
    public enum GearSide { Vampire, Hunter }
    public enum GearSlot { Helmet, Chest, Legs, Cape, Weapon }
    public enum GearTier { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth }
}
