namespace ZaltaVel.Logic {
    /// <summary>
    /// Self is zero, so an unset relation reads as the player themselves.
    /// </summary>
    public enum ClanRelation { Self, SameClan, Ally, Rival, Neutral }
    public enum ClanVeto { // why a clan membership action is refused, or Allow
        /// <summary>
        /// Allow is zero, so an unset veto permits the action; every other member is a refusal.
        /// </summary>
        Allow,
        VampireCannotFound, // a vampire creating a clan of their own
        VampireCannotJoin, // a vampire joining a human clan
        HumanCannotJoinVampireClan, // stepping into a vampire clan while still human
        VampireCannotInvite, // a vampire inviting a human into their own clan
        VampireClanNoInvite, // managing members is the vampire clan's business
        VampireCannotJoinHuman, // a vampire entering a human clan
        VampireClanCannotLeave, // a clan a player has turned cannot be left
        VampireClanRanksFixed, // the roster's rank panel is disabled on it
        VampireClanCannotDisband, // vampires do not destroy their clan
        VampireClanLookFixed, // no colour changes on it
        VampireClanNoAlliance, // a vampire clan neither makes nor takes an alliance
    }
}
