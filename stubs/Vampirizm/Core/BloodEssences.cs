// Stand-in for Vampirizm's blood essences: the kinds of essence jar and how many of each a vampire has drunk.
namespace Vampirizm.Core
{
    public enum BloodEssenceKind
    {
        Bear,
        Serpent,
        Ulv,
        Berserker,
        Asksvin,
        Moose,
    }

    public class BloodEssenceProgression
    {
        public int[] _counts = new int[8];

        public int Count(BloodEssenceKind kind)
        {
            int i = (int)kind;
            return i >= 0 && i < _counts.Length ? _counts[i] : 0;
        }
    }
}
