using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Valheim Legends class legality for vampires: Priest (5) and Valkyrie (32) are
    /// forbidden to a vampire. Pure rules only.
    /// </summary>
    public static class LegendsClassRules24
    {
        /// <summary>The classes a vampire may not take.</summary>
        public static readonly int[] ForbiddenForVampires = { LegendsClasses.Priest, LegendsClasses.Valkyrie };

        /// <summary>True for a class a vampire may not take: Priest and Valkyrie.</summary>
        public static bool ForbiddenForVampire(int cls)
        {
            // This does not read ForbiddenForVampires. Change both together or they will disagree.
            return cls == LegendsClasses.Priest || cls == LegendsClasses.Valkyrie;
        }

        /// <summary>True when a character may take the class (an allowed class, or not a vampire).</summary>
        public static bool MayTake(bool vampire, int cls)
        {
            // A non-vampire may take any id, including unknown ones.
            return !vampire || !ForbiddenForVampire(cls);
        }

        /// <summary>True when an offered class must be refused by the altar (never when none is offered).</summary>
        public static bool RefuseAltar(bool vampire, int offeredClass)
        {
            return offeredClass != LegendsClasses.None && !MayTake(vampire, offeredClass);
        }

        /// <summary>True when a console class name must be refused.</summary>
        public static bool RefuseConsole(bool vampire, string className)
        {
            int id;
            // A name that does not parse is not refused here, and neither is "None".
            return LegendsClasses.TryParse(className, out id) && !MayTake(vampire, id);
        }

        /// <summary>
        /// True when the Valheim Legends name is the player's name (ordinal); never for an empty name.
        /// </summary>
        public static bool BelongsTo(string vlName, string playerName)
        {
            // A null player name becomes "", so it never equals a non-empty Valheim Legends name.
            return !string.IsNullOrEmpty(vlName)
                && string.Equals(vlName, playerName ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// The class for debug output, with a note when a vampire holds a forbidden class.
        /// </summary>
        public static string DebugText(int cls, bool vampire)
        {
            // Zero and negative ids both print "none".
            if (cls <= LegendsClasses.None) { return "none"; }
            return LegendsClasses.Name(cls)
                + (vampire && ForbiddenForVampire(cls) ? " (not allowed for a vampire: being removed)" : "");
        }

        /// <summary>
        /// What the guard does with the current class: a vampire's forbidden class is removed, with
        /// the removed message right after the embrace and the refused message otherwise; any other
        /// class stays.
        /// </summary>
        public static LegendsGuardStep Guard(bool vampire, int current, bool justEmbraced)
        {
            // Removed stays 0 and Message stays null when the class is kept.
            if (!vampire || !ForbiddenForVampire(current)) { return new LegendsGuardStep { Action = LegendsGuardAction.None }; }
            return new LegendsGuardStep
            {
                Action = LegendsGuardAction.Remove, Removed = current,
                Message = justEmbraced ? "$vg_msg_legends_class_removed" : "$vg_msg_legends_class_refused",
            };
        }

        /// <summary>
        /// Does a status effect belong to the class the guard just removed? The three ability
        /// cooldowns always do; Priest owns SE_DyingLight_CD, Valkyrie SE_Valkyrie and SE_Bulwark.
        /// </summary>
        public static bool BelongsToRemovedClass(int removedClass, string seTypeName)
        {
            if (string.IsNullOrEmpty(seTypeName)) { return false; }
            // The three cooldowns belong to every class, so they match whatever class was removed,
            // even None.
            if (seTypeName == "SE_Ability1_CD" || seTypeName == "SE_Ability2_CD"
                || seTypeName == "SE_Ability3_CD") { return true; }
            if (removedClass == LegendsClasses.Priest) { return seTypeName == "SE_DyingLight_CD"; }
            // Only Priest and Valkyrie own extra effects. Any other class matches only the
            // cooldowns.
            return removedClass == LegendsClasses.Valkyrie
                && (seTypeName == "SE_Valkyrie" || seTypeName == "SE_Bulwark");
        }
    }
}
