/*
 * Holds the settings and timing for the blood bond between a vampire and its settler thralls. Bind
 * creates two admin-only config entries under one section. Install and every later Update attach a
 * server feed handler. Update runs at most once per second. When no network instance exists, it
 * resets the server and client bond state. Otherwise it re-attaches the handler and, on the server
 * only, runs the server tick, logging any exception as a warning.
 */
using System;
using UnityEngine;
using BepInEx.Configuration;
using ZaltaVel.Game;
using ZaltaVel.Game.Feed;
using ZaltaVel.Logic;

namespace ZaltaVel.Settlements.Part43c1
{
    internal static class Module43c1
    {
        /// <summary>
        /// Empty, so this part registers no patch types.
        /// </summary>
        internal static readonly Type[] Patches = { };

        internal const string Section = "SettlementThralls";

        internal static ConfigEntry<int> BondNights;
        internal static ConfigEntry<float> OwnerSipAmount;

        /// <summary>
        /// Game time before which Update does nothing. Set one second ahead on each pass that gets
        /// through.
        /// </summary>
        private static float _nextServerTick;

        /// <summary>
        /// Every entry here goes through this helper, which attaches ConfigurationManagerAttributes
        /// with IsAdminOnly set.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            BondNights = cfg.Bind(
                Section,
                "BondNights",
                3,
                Admin(
                    "The blood bond: a vampire who sips the same settler on this many different in-game nights (not necessarily in a row) makes it its thrall, which then follows it. One night counts once.",
                    new AcceptableValueRange<int>(1, 10)));
            OwnerSipAmount = cfg.Bind(
                Section,
                "OwnerSipAmount",
                10f,
                Admin(
                    "Blood a vampire gets from a sip of its own thrall (a normal sip gives [Feed] SipBlood). The thrall loses [Feed] SipHealth as for any sip; the owner's sip of its own thrall is never a reveal by that thrall and costs no settlement standing.",
                    new AcceptableValueRange<float>(0f, 50f)));
        }

        internal static void Install()
        {
            Hook();
        }

        private static void Hook()
        {
            // Removing before adding keeps the handler attached at most once, even though Hook
            // runs every second from Update. Removing a delegate that is not attached does
            // nothing.
            FeedHooks.OnFeedServer -= VgServer.OnFeedForBond43c1;
            FeedHooks.OnFeedServer += VgServer.OnFeedForBond43c1;
        }

        internal static void Update()
        {
            if (Time.time < _nextServerTick)
            {
                return;
            }
            _nextServerTick = Time.time + 1f;

            // With no network instance, for example after leaving a world, both server and client
            // state are reset so nothing carries into the next session.
            if (ZNet.instance == null)
            {
                VgServer.Reset43c1();
                ThrallClient43c1.Reset();
                return;
            }
            Hook();

            if (ZNet.instance.IsServer())
            {
                try
                {
                    VgServer.Tick43c1();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("P-VAMP-43c part 1 server tick: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Lets every hit through. Neither argument is read.
        /// </summary>
        internal static bool AllowDamage(global::Character target, HitData hit)
        {
            return true;
        }
    }
}
