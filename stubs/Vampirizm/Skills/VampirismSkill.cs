// Stand-in for Vampirizm's Vampirism skill: the level that unlocks the abilities, kept with the vampire state.
using Vampirizm.Core;

namespace Vampirizm.Skills
{
    public static class VampirismSkill
    {
        public static void SetLevel(Player player, float level)
        {
            VampireController c = VampireController.Ensure(player);
            if (c == null) return;
            c.State.Level = level < 0f ? 0f : level;
            c.Publish();
        }
    }
}
