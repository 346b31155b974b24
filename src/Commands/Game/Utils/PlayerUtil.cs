/*
 * Revives one random dead player on behalf of a chat user, only on the host or in singleplayer,
 * and announces it in green mission text. Returns true only when a revive happened.
 */
namespace TwitchChat.Commands.Game.Utils
{
    using TwitchChat.Integration;

    using System.Linq;

    using UnityEngine;

    public static class PlayerUtil
    {
        public static bool ReviveRandomPlayer(string requestedBy)
        {
            if (GameDirector.instance == null)
            {
                return false;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                LogManagerWrapper.LogInfo("Ignoring a revive because only the host can revive players.");
                return false;
            }
            // Candidates are players marked dead who still have a death head.
            var candidates = GameDirector.instance.PlayerList.Where(CanRevive).ToList();
            if (candidates.Count == 0)
            {
                LogManagerWrapper.LogInfo("Nobody to revive.");
                return false;
            }

            // Range excludes its maximum, so any candidate index from 0 to Count - 1 can be
            // picked.
            var candidate = candidates[Random.Range(0, candidates.Count)];
            candidate.Revive(true);
            MissionUI.instance.MissionText($"{candidate.playerName} was revived by {requestedBy}!", Color.green, Color.green, 3f);
            return true;
        }

        private static bool CanRevive(PlayerAvatar avatar)
        {
            return avatar.deadSet && avatar.playerDeathHead != null;
        }
    }
}
