/*
 * Four marker shapes: Square, the default, then Diamond, Cross and Disc.
 */
namespace ZaltaVel.Logic {
    public enum MarkerShape44 { Square, Diamond, Cross, Disc }
}
