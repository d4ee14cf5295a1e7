// Stand-in for Vampirizm's shared side type: which side of the blood a character stands on.
namespace Vampirizm.Shared
{
    public enum SideType
    {
        Mortal,
        Vampire,
    }
}
