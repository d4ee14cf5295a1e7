/*
 * Holds one constant: a float tolerance of 0.01.
 */
namespace ZaltaVel.Game.HomeTowns60Game {
    internal static class HomeTowns60Rules {
        internal const float SimilarEpsilon = 0.01f;
    }
}
