/*
 * Has a living settler show a random localized chat line above its head while the local player is
 * within 10 units. Update adds up frame time, and once the configured interval has passed with the
 * player near and chat available, it resets the timer and shows one of twelve line keys about 60%
 * of the time.
 */
using System;
using UnityEngine;
using ZaltaVel.Game;

namespace ZaltaVel.Settlements.Npcs
{
    public class SettlerChatter : MonoBehaviour
    {
        private const float TalkRange = 10f;

        private static readonly string[] Lines =
        {
            "$vs_chatter_1", "$vs_chatter_2", "$vs_chatter_3", "$vs_chatter_4",
            "$vs_chatter_5", "$vs_chatter_6", "$vs_chatter_7", "$vs_chatter_8",
            "$vs_chatter_9", "$vs_chatter_10", "$vs_chatter_11", "$vs_chatter_12"
        };

        private float _timer;

        private void Update()
        {
            if (ModConfig.ChatterEnabled == null || !ModConfig.ChatterEnabled.Value)
                return;
            // The timer keeps growing while the player is away, so the settler can speak on its
            // first refresh in range.
            _timer += UnityEngine.Time.deltaTime;
            if (_timer < ModConfig.ChatterInterval.Value)
                return;

            Player player = Player.m_localPlayer;
            if (player == null || Chat.instance == null)
                return;
            if (Vector3.Distance(player.transform.position, base.transform.position) > TalkRange)
                return;

            Character self = base.GetComponent<Character>();
            if (self == null || self.IsDead())
                return;

            // The timer resets before the roll, so a skipped roll still waits a full interval.
            _timer = 0f;
            // Random.value is in [0, 1], so about 40% of due turns are silent.
            if (UnityEngine.Random.value < 0.4f)
                return;

            string line = VgText.L(Lines[UnityEngine.Random.Range(0, Lines.Length)]);
            Chat.instance.SetNpcText(base.gameObject, Vector3.up * 2f, 20f, 8f, "", line, false);
        }
    }
}
