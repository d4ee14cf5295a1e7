/*
 * Seeded xorshift generator that gives a repeatable sequence for each integer seed.
 */
namespace ZaltaVel.Logic.Build
{
    public sealed class Rng51
    {
        private uint _s;
        public Rng51(int seed)
        {
            _s = (uint)seed ^ 0x9E3779B9u;
            // A zero state would stay zero forever under xorshift.
            if (_s == 0u) _s = 0x6D2B79F5u;
            for (int i = 0; i < 4; i++) NextU();
        }
        private uint NextU()
        {
            uint x = _s;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _s = x;
            return x;
        }
        public double NextDouble() { return NextU() / 4294967296.0; }
        /// <summary>
        /// Returns a value in [0, n); n of 1 or less gives 0.
        /// </summary>
        public int    Next(int n)  { return n <= 1 ? 0 : (int)(NextDouble() * n); }
    }
}
