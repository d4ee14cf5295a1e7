namespace ZaltaVel.Logic
{
    /// <summary>
    /// Pure verdicts for blocking the game's own raid events on the server while the mod's own
    /// events (recognised by their prefix) pass, with an exemption for admin commands.
    /// </summary>
    public static class VanillaRaidRules
    {
        public static bool BlockStart(bool disableVanilla, bool isServer, string eventName, string ourPrefix)
        {
            // A null name is never blocked. An empty prefix makes no event ours, so every named
            // event is blocked.
            return disableVanilla && isServer && eventName != null && !IsOurs(eventName, ourPrefix);
        }

        public static bool StopRunning(bool disableVanilla, bool isServer, string runningEventName, string ourPrefix)
        {
            return BlockStart(disableVanilla, isServer, runningEventName, ourPrefix);
        }

        public static bool BlockSls(bool disableVanilla)
        {
            return disableVanilla;
        }

        /// <summary>
        /// The chat verbs that start events and count as admin event commands.
        /// </summary>
        public static readonly string[] AdminEventCommands = { "event", "randomevent", "sls-raid-spawn" };

        public static bool IsAdminEventCommand(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            // Only the first word is compared, so extra arguments do not matter.
            string[] parts = line.Trim().Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            foreach (string name in AdminEventCommands)
                if (string.Equals(parts[0], name, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// BlockStart with the admin exemption: never blocked when <paramref name="adminCommand"/>
        /// and <paramref name="allowAdmin"/> are both set.
        /// </summary>
        public static bool BlockStart(bool disableVanilla, bool isServer, string eventName, string ourPrefix,
            bool adminCommand, bool allowAdmin)
        {
            // The exemption needs both flags. An admin command with allowAdmin off is still
            // blocked.
            return !(adminCommand && allowAdmin) && BlockStart(disableVanilla, isServer, eventName, ourPrefix);
        }

        public static bool StopRunning(bool disableVanilla, bool isServer, string runningEventName,
            string ourPrefix, string adminEventName, bool allowAdmin)
        {
            // Only the exact event the admin started survives. Other events still follow the
            // normal stop rule.
            if (allowAdmin && adminEventName != null && runningEventName == adminEventName) return false;
            return StopRunning(disableVanilla, isServer, runningEventName, ourPrefix);
        }

        /// <summary>SLS blocking with the same admin exemption.</summary>
        public static bool BlockSls(bool disableVanilla, bool adminCommand, bool allowAdmin)
        {
            return !(adminCommand && allowAdmin) && BlockSls(disableVanilla);
        }

        public static bool IsOurs(string eventName, string ourPrefix)
        {
            // The prefix test is ordinal and case-sensitive.
            return eventName != null && !string.IsNullOrEmpty(ourPrefix)
                && eventName.StartsWith(ourPrefix, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// The console verb and its event name: "randomevent" carries no name, any other verb
        /// than "event" is no admin command.
        /// </summary>
        public static AdminEventKind ParseAdminEvent(string[] args, out string name)
        {
            name = null;
            if (args == null || args.Length == 0 || args[0] == null) return AdminEventKind.None;
            // The verb ignores case. "sls-raid-spawn" counts in IsAdminEventCommand but returns
            // None here.
            string verb = args[0].Trim().ToLowerInvariant();
            if (verb == "randomevent") return AdminEventKind.Random;
            if (verb != "event") return AdminEventKind.None;
            // A missing or empty name still returns Named with a null name, and DecideAdminEvent
            // turns that into Usage.
            if (args.Length > 1 && !string.IsNullOrEmpty(args[1])) name = args[1].Trim();
            return AdminEventKind.Named;
        }

        /// <summary>
        /// A remote sender must be on the admin list; on this machine any use is allowed except
        /// single player without devcommands.
        /// </summary>
        public static bool IsAdminCaller(bool senderIsThisMachine, bool singlePlayer,
            bool devcommands, bool onAdminList)
        {
            // Example: on this machine in single player, devcommands must be on. In multiplayer,
            // local use needs nothing more.
            return senderIsThisMachine ? !singlePlayer || devcommands : onAdminList;
        }

        public const string NotAdminText = "$vg_cmd_event_not_admin";

        /// <summary>
        /// The whole console decision: the admin gate, then BlockStart with the admin exemption
        /// (isServer is true here).
        /// </summary>
        public static AdminEventVerdict DecideAdminEvent(AdminEventKind kind, string name, bool isAdmin,
            bool haveEvent, bool disableVanilla, bool allowAdmin, string ourPrefix)
        {
            // Usage is checked before the admin gate, so a non-admin with an unknown verb gets
            // Usage.
            if (kind == AdminEventKind.None) return AdminEventVerdict.Usage;
            if (!isAdmin) return AdminEventVerdict.NotAdmin;
            if (kind == AdminEventKind.Named)
            {
                if (string.IsNullOrEmpty(name)) return AdminEventVerdict.Usage;
                if (!haveEvent) return AdminEventVerdict.UnknownEvent;
                // isServer and adminCommand are passed as true, so only the prefix and allowAdmin
                // decide this.
                return BlockStart(disableVanilla, true, name, ourPrefix, true, allowAdmin)
                    ? AdminEventVerdict.Refused : AdminEventVerdict.Run;
            }

            // A random event has no name to test against the prefix. It is refused only when
            // vanilla events are disabled and admins are not exempt.
            return !disableVanilla || allowAdmin ? AdminEventVerdict.Run : AdminEventVerdict.Refused;
        }

        /// <summary>The console reply per verdict.</summary>
        public static string AdminEventReply(AdminEventVerdict verdict, AdminEventKind kind, string name,
            bool started, string startedName)
        {
            switch (verdict)
            {
                case AdminEventVerdict.NotAdmin: return NotAdminText;
                case AdminEventVerdict.Usage: return "$vg_cmd_event_usage";
                case AdminEventVerdict.UnknownEvent: return VgLang.T("$vg_cmd_event_not_found", name);
                case AdminEventVerdict.Refused: return "$vg_cmd_event_refused";
            }

            // The started name is preferred, then the requested name, then "?".
            if (started) return VgLang.T("$vg_cmd_event_started", startedName ?? name ?? "?");
            if (kind == AdminEventKind.Random) return "$vg_cmd_event_random_none";
            return VgLang.T("$vg_cmd_event_not_running", name);
        }
    }
}
