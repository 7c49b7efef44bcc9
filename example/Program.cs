/*
 * Builds two Cyronor gates far apart in a new host world, tags both "home", and stands the player
 * 1.5 units before the near gate, facing it; it then prints the player's position and yaw before
 * and after walking forward.
 */
using System.IO;
using Solvalia.Valheim;
using UnityEngine;

namespace Solvalia.Example
{
    /// <summary>Plays as a player would: two gates named alike pair, and the player walks through one.</summary>
    public static class Program
    {
        public static void Main()
        {
            var host = ValheimHost.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));

            Cyronor far = host.Build(new Vector3(100f, 0f, 50f), 90f);
            host.Name(far, "home");
            Cyronor near = host.Build(Vector3.zero, 0f);
            host.Name(near, "home");
            host.Run(4f);

            host.MoveTo(new Vector3(0.2f, 0f, -1.5f), 0f);
            host.Run(2f);
            Report("before", host.Player);
            // At 4 units a second for 0.75 seconds the player moves about 3 units, from z -1.5
            // past the gate at the origin.
            host.Walk(4f, 0.75f);
            Report("after", host.Player);
            host.Unload();
        }

        private static void Report(string when, Player player)
        {
            Transform body = player.transform;
            System.Console.WriteLine($"Player {when}: position {body.position}, facing yaw {body.eulerAngles.y:0}.");
        }
    }
}
