/*
 * Collects the localization tokens used around feeding, biting, fainting and the embrace, each a
 * $vg_ key under msg, hover, se, reason or name, so code passes the token and VgLang or VgText
 * turns it into shown text. FeedVictimKind then lists the kinds of victim.
 */
namespace ZaltaVel.Game.Feed;

internal static class FeedTexts
{
    internal const string FeelFaint = "$vg_msg_faint_feel";
    internal const string ComeTo = "$vg_msg_faint_cometo";
    internal const string DrinksYourBlood = "$vg_msg_feed_drinks_you";
    internal const string YouDrink = "$vg_msg_feed_you_drink";
    internal const string HoverSip = "$vg_hover_feed_sip";
    internal const string HoverArmed = "$vg_hover_feed_armed";
    internal const string HoverEmbrace = "$vg_hover_bite_embrace";
    internal const string HoverEmbraceHint = "$vg_hover_bite_embrace_hint";
    internal const string FaintedTag = "$vg_hover_faint_tag";
    internal const string Armed = "$vg_msg_bite_armed";
    internal const string TooFar = "$vg_msg_bite_toofar";
    internal const string TooSoon = "$vg_msg_feed_toosoon";
    internal const string NotNow = "$vg_msg_bite_notnow";
    internal const string TargetGone = "$vg_msg_bite_gone";
    internal const string Unowned = "$vg_msg_bite_unowned";
    internal const string Interrupted = "$vg_msg_bite_broken";
    internal const string NoLogout = "$vg_msg_faint_nologout";
    internal const string FaintedSEName = "$vg_se_faint_name";
    internal const string FaintedSETooltip = "$vg_se_faint_tooltip";
    internal const string ReasonFainted = "$vg_reason_faint_fainted";
    internal const string VillagerName = "$vg_name_feed_villager";
    internal const string NotCrouching = "$vg_msg_bite_crouch";
    internal const string EmbraceNeedsCrouch = "$vg_msg_bite_needs_crouch";
}

/// <summary>
/// Members carry explicit values 0 to 3, so each keeps its number if the list is reordered or a
/// member is added between them.
/// </summary>
public enum FeedVictimKind
{
    Player = 0,
    Villager = 1,
    Settler = 2,
    Townsfolk = 3,
}
