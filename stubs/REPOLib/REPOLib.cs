// Stand-in for the REPOLib modding library (REPOLib): its plug-in, the game's enemy list with a spawner, and console
// command registration.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> None = new();

        public static IReadOnlyList<EnemySetup> AllEnemies => EnemyDirector.instance != null ? EnemyDirector.instance.enemies : None;

        // Spawns one enemy object at the position (inactive when spawned despawned).
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = false)
        {
            if (enemySetup == null)
            {
                return null;
            }
            // The real spawner instantiates the enemy's own prefab, but this stub makes one empty
            // object named after the setup that holds only an EnemyParent, so no enemy behaviour
            // runs.
            var enemy = new GameObject(enemySetup.name);
            enemy.transform.SetPositionAndRotation(position, rotation);
            var parent = enemy.AddComponent<EnemyParent>();
            enemy.SetActive(!spawnDespawned);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Enemies] spawned {0} at ({1}, {2}, {3})",
                enemySetup.name, position.x, position.y, position.z));
            return new List<EnemyParent> { parent };
        }
    }

    public static class Commands
    {
        public static void RegisterCommand(DebugCommandHandler.ChatCommand command)
        {
            if (DebugCommandHandler.instance != null)
            {
                DebugCommandHandler.instance.Register(command);
            }
        }
    }
}
