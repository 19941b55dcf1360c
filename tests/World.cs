/*
 * Shared base class for every test class. The static constructor sets up the network scene and
 * loads the plug-ins once, and the helpers build objects, magic items, frames and captured console
 * output. Make records each object it creates, and Dispose destroys those objects plus any drops
 * and characters that are still around, after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using EpicLoot;
using UnityEngine;
using Xunit;

// Harmony patches and the game world last for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One game world for all tests: the network and scene, and the plug-ins loaded by the
    /// example's own loader. Each test removes what it made when it ends.
    /// </summary>
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Holds the plug-in components the loader added; Plugin&lt;T&gt; reads its settings
        /// objects from here.
        /// </summary>
        public static readonly GameObject Manager;
        private readonly List<GameObject> m_made = new List<GameObject>();

        static World()
        {
            // The object with ZNet and ZNetScene is created before the loader runs.
            new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
            Manager = Example.Loader.Load();
        }

        protected static T Plugin<T>() where T : BaseUnityPlugin
        {
            return Manager.GetComponent<T>();
        }

        protected T Make<T>(Vector3 position = default) where T : Component
        {
            // Each object gets a ZNetView next to the requested component and is recorded for
            // cleanup.
            var made = new GameObject(typeof(T).Name, typeof(ZNetView), typeof(T));
            made.transform.position = position;
            m_made.Add(made);
            return made.GetComponent<T>();
        }

        protected static ItemDrop.ItemData Magic(string effectType, float value)
        {
            var item = new ItemDrop.ItemData();
            var magic = new MagicItem();
            // The item carries a single effect with the given type and value.
            magic.Effects.Add(new MagicItemEffect { EffectType = effectType, EffectValue = value });
            item.SetMagicItem(magic);
            return item;
        }

        protected static void Frames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour.RunFrame(deltaTime);
            }
        }

        protected static string Logged(Action action)
        {
            // Console output is redirected only while the action runs. The finally block restores
            // it even if the action throws, so later output is not lost.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public void Dispose()
        {
            // Clears the local player so that HUD and tracker code in the next test sees none
            // unless that test sets one.
            Player.m_localPlayer = null;
            var leftovers = new List<GameObject>(m_made);
            // Also collects drops and characters created by the code being tested, not just by
            // Make. The list is built before any destroy.
            leftovers.AddRange(ItemDrop.s_instances.ConvertAll(drop => drop.gameObject));
            leftovers.AddRange(Character.GetAllCharacters().ConvertAll(character => character.gameObject));
            foreach (GameObject made in leftovers)
            {
                ZNetScene.instance.Destroy(made);
            }
        }
    }
}
