// The host's part, played on the stand-ins in stubs/ as the game with BepInEx plays it: the
// chainloader creates the plugin's class, a local game starts with a main camera and the local
// player, and console lines reach the game's console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CharacterProgressionMod.Example
{
    public sealed class Host : IDisposable
    {
        public Host(string playerName = "Player")
        {
            FrameLoop.Reset();
            new GameObject("Console").AddComponent<Console>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();

            // As the chainloader does, the plugin class is found by its BepInPlugin attribute.
            Type pluginType = Assembly.Load("CharacterProgressionMod").GetTypes()
                .First(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = Chainloader.LoadPlugin(pluginType);
            LocalPlayer = SpawnPlayer(playerName);
            LocalPlayer.SetLocalPlayer();
            Tick();
        }

        public BaseUnityPlugin Plugin { get; }

        public Player LocalPlayer { get; }

        /// <summary>A player as the game's prefab has it: hands on the model for the equipment.</summary>
        public Player SpawnPlayer(string name, Vector3 position = default)
        {
            var gameObject = new GameObject("Player");
            gameObject.transform.position = position;
            Player player = gameObject.AddComponent<Player>();
            player.SetPlayerID(player.GetPlayerID(), name);
            VisEquipment equipment = gameObject.AddComponent<VisEquipment>();
            equipment.m_rightHand = Hand(player, "RightHand");
            equipment.m_leftHand = Hand(player, "LeftHand");
            return player;
        }

        /// <summary>A creature as the game spawns it, named after its prefab with "(Clone)".</summary>
        public Character SpawnCreature(string prefab, Vector3 position = default, int level = 1)
        {
            var gameObject = new GameObject(prefab + "(Clone)");
            gameObject.transform.position = position;
            Character character = gameObject.AddComponent<Character>();
            character.m_faction = Character.Faction.ForestMonsters;
            character.SetLevel(level);
            return character;
        }

        /// <summary>Types a line in the game's console, runs a frame and returns what it printed.</summary>
        public List<string> Run(string line)
        {
            int printed = Console.instance.m_chatBuffer.Count;
            Console.instance.TryRunCommand(line);
            Tick();
            return Console.instance.m_chatBuffer.Skip(printed).ToList();
        }

        public void Tick(int frames = 1, float deltaTime = 0.02f)
        {
            for (int frame = 0; frame < frames; ++frame)
            {
                FrameLoop.Tick(deltaTime);
            }
        }

        public void Dispose()
        {
            Object.DestroyImmediate(Plugin.gameObject);
            FrameLoop.Reset();
        }

        private static Transform Hand(Player player, string name)
        {
            var hand = new GameObject(name);
            hand.transform.SetParent(player.m_visual.transform, false);
            return hand.transform;
        }
    }
}
