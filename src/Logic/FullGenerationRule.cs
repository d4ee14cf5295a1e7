/*
 * Two rules for a full generation: Refuse, the default, or NextFree.
 */
namespace ZaltaVel.Logic {
    public enum FullGenerationRule { Refuse, NextFree }
}
