// Stand-in for Vampirizm's damage rules on vampires: silver, and spirit where the rule says so, hit a vampire
// harder by the weakness multiplier.
using System;
using System.Runtime.CompilerServices;

namespace Vampirizm.Combat
{
    public struct DamageScale
    {
        public float Whole;
        public float Spirit;

        public DamageScale(float whole, float spirit)
        {
            Whole = whole;
            Spirit = spirit;
        }

        public bool IsIdentity => Whole == 1f && Spirit == 1f;
    }

    public static class HitSource
    {
        // True while the hit being worked out comes from silver.
        [ThreadStatic] private static bool _isSilver;

        public static bool IsSilver
        {
            get { return _isSilver; }
            internal set { _isSilver = value; }
        }
    }

    public static class VampireDamageRules
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DamageScale Scale(bool silver, bool spirit, bool spiritRule, float weakness)
        {
            return new DamageScale(silver ? weakness : 1f, spirit && spiritRule ? weakness : 1f);
        }
    }
}
