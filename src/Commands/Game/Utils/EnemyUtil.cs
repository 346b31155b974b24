/*
 * Spawns enemies near the local player on behalf of a chat user, either a random listed enemy or
 * one looked up by name. Both paths first require being in a level and being the host or in
 * singleplayer. A coroutine hosted on the enemy director waits a fixed delay, then spawns only if
 * a level is still running, while a red mission text names the requester at once. Lookup works on
 * setup names with the "Enemy - " prefix removed and on the player-facing names in the table
 * below.
 */
namespace TwitchChat.Commands.Game.Utils
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using REPOLib.Modules;

    using TwitchChat.Integration;

    using UnityEngine;

    public static class EnemyUtil
    {
        /// <summary>
        /// Time between the on-screen warning and the actual spawn.
        /// </summary>
        private const float SpawnDelaySeconds = 3f;

        /// <summary>
        /// Keys are setup names with "Enemy - " removed; values are the names chat types. Random
        /// spawns only choose enemies whose name is a key here.
        /// </summary>
        private static readonly Dictionary<string, string> PlayerFacingNames = new()
        {
            ["Ceiling Eye"] = "Peeper",
            ["Thin Man"] = "ShadowChild",
            ["Gnome"] = "Gnome",
            ["Duck"] = "ApexPredator",
            ["Slow Mouth"] = "Spewer",
            ["Valuable Thrower"] = "Rugrat",
            ["Animal"] = "Animal",
            ["Upscream"] = "Upscream",
            ["Hidden"] = "Hidden",
            ["Tumbler"] = "Chef",
            ["Bowtie"] = "Bowtie",
            ["Floater"] = "Mentalist",
            ["Bang"] = "Bang",
            ["Head"] = "Headman",
            ["Robe"] = "Robe",
            ["Hunter"] = "Huntsman",
            ["Runner"] = "Reaper",
            ["Beamer"] = "Clown",
            ["Slow Walker"] = "Trudge",
        };

        public static void SpawnRandomEnemy(string requestedBy)
        {
            if (!CanSpawn())
            {
                return;
            }
            // Group setups are already excluded by SingleEnemies, so only single listed enemies
            // are candidates.
            var choices = (from setup in SingleEnemies()
                           where PlayerFacingNames.ContainsKey(GameName(setup))
                           select setup).ToArray();
            if (choices.Length == 0)
            {
                ShowError("No enemies to spawn here!");
                return;
            }
            // The int overload of Range excludes its maximum, so the index stays within the array.
            SpawnAtLocalPlayer(choices[UnityEngine.Random.Range(0, choices.Length)], requestedBy);
        }

        public static void SpawnEnemy(string enemyName, string requestedBy)
        {
            if (!CanSpawn())
            {
                return;
            }
            var setup = FindEnemy(enemyName);
            if (setup != null)
            {
                SpawnAtLocalPlayer(setup, requestedBy);
            }
            else
            {
                ShowError("Could not find that enemy!");
            }
        }

        private static EnemySetup FindEnemy(string enemyName)
        {
            // Spaces are removed from the request, so "apex predator" becomes "apexpredator" and
            // matches "ApexPredator" ignoring case.
            var name = RemoveSpaces(enemyName);
            var setups = SingleEnemies().ToList();
            // Player-facing names are tried first. The game name is only accepted for enemies
            // missing from the table, so "duck" finds nothing because Duck is listed as
            // ApexPredator. Null is returned when neither pass matches.
            return setups.FirstOrDefault(setup => PlayerFacingNames.TryGetValue(GameName(setup), out var playerFacingName) && Matches(playerFacingName, name))
                ?? setups.FirstOrDefault(setup => !PlayerFacingNames.ContainsKey(GameName(setup)) && Matches(RemoveSpaces(GameName(setup)), name));
        }

        private static IEnumerable<EnemySetup> SingleEnemies()
        {
            // Drops null entries and setups whose name starts with "Enemy Group".
            return Enemies.AllEnemies.Where(setup => setup != null && !setup.name.StartsWith("Enemy Group", StringComparison.Ordinal));
        }

        private static bool CanSpawn()
        {
            if (!StateUtil.IsInLevel())
            {
                LogManagerWrapper.LogInfo("Ignoring an enemy spawn outside of a level.");
                return false;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                LogManagerWrapper.LogInfo("Ignoring an enemy spawn because only the host can spawn enemies.");
                return false;
            }
            return true;
        }

        private static void SpawnAtLocalPlayer(EnemySetup setup, string requestedBy)
        {
            // The position is taken now, so the enemy appears where the player stood at request
            // time, not where they are after the delay.
            var position = PlayerAvatar.instance.transform.position;
            EnemyDirector.instance.StartCoroutine(SpawnAfterDelay(setup, position));
            MissionUI.instance.MissionText($"{requestedBy} spawned an enemy... Run...!", Color.red, Color.red, 6f);
        }

        private static IEnumerator SpawnAfterDelay(EnemySetup setup, Vector3 position)
        {
            yield return new WaitForSeconds(SpawnDelaySeconds);
            // Checked again because the level can end during the delay; the spawn is then skipped
            // without a message.
            if (StateUtil.IsInLevel())
            {
                Enemies.SpawnEnemy(setup, position, Quaternion.identity, false);
            }
        }

        private static string GameName(EnemySetup setup)
        {
            // For example, "Enemy - Ceiling Eye" becomes "Ceiling Eye".
            return setup.name.Replace("Enemy - ", string.Empty);
        }

        private static bool Matches(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string RemoveSpaces(string name)
        {
            return name.Replace(" ", string.Empty);
        }

        private static void ShowError(string message)
        {
            MissionUI.instance.MissionText(message, Color.red, Color.red, 3f);
        }
    }
}
