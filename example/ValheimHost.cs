using System.IO;
using BepInEx;
using Jotunn.Managers;
using Solvalia.Valheim;
using UnityEngine;

namespace Solvalia.Example
{
    /// <summary>
    /// The host's part: the game's world with a hosting server and a local player, the plug-in loaded as BepInEx
    /// loads it, and the game's prefabs announced ready as Jotunn announces them.
    /// </summary>
    public sealed class ValheimHost
    {
        private ValheimHost(Player player, GameObject manager, SolvaliaPlugin plugin)
        {
            Player = player;
            Manager = manager;
            Plugin = plugin;
        }

        public Player Player { get; }
        public GameObject Manager { get; }
        public SolvaliaPlugin Plugin { get; }

        /// <summary>Starts a new world and loads the plug-in, with its config under <paramref name="bepInExFolder"/>.</summary>
        public static ValheimHost Start(string bepInExFolder)
        {
            EngineLoop.Reset();
            Directory.CreateDirectory(bepInExFolder);
            Paths.SetRoot(bepInExFolder);
            Player player = StandInWorld.Start("Player");
            var manager = new GameObject("BepInEx_Manager");
            SolvaliaPlugin plugin = manager.AddComponent<SolvaliaPlugin>();
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
            EngineLoop.Step();
            return new ValheimHost(player, manager, plugin);
        }

        public void Run(float seconds) => EngineLoop.Run(seconds);

        /// <summary>The player walks to a spot and places a Cyronor there, facing <paramref name="yaw"/> degrees.</summary>
        public Cyronor Build(Vector3 position, float yaw)
        {
            MoveTo(position + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, -3f), yaw);
            GameObject gate = StandInWorld.Build("SeamlessPortal_Wood", position, Quaternion.Euler(0f, yaw, 0f));
            EngineLoop.Step();
            return gate.GetComponent<Cyronor>();
        }

        /// <summary>The player uses the gate and types its tag into the text box that opens.</summary>
        public void Name(Cyronor gate, string tag)
        {
            gate.Interact(Player, false, false);
            TextInput.instance.Submit(tag);
            EngineLoop.Step();
        }

        /// <summary>The player stands at a spot, facing <paramref name="yaw"/> degrees, and stops.</summary>
        public void MoveTo(Vector3 position, float yaw)
        {
            Player.m_body.velocity = Vector3.zero;
            Player.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            Player.m_body.position = position;
            EngineLoop.Step();
        }

        /// <summary>The player walks forward at <paramref name="speed"/> for <paramref name="seconds"/>.</summary>
        public void Walk(float speed, float seconds)
        {
            for (float time = 0f; time < seconds; time += Time.fixedDeltaTime)
            {
                Player.m_body.velocity = Player.transform.forward * speed;
                EngineLoop.Step(Time.fixedDeltaTime);
            }
            Player.m_body.velocity = Vector3.zero;
        }

        /// <summary>BepInEx unloads the plug-in.</summary>
        public void Unload()
        {
            Object.Destroy(Manager);
            EngineLoop.Step();
        }
    }
}
