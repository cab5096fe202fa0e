/*
 * Starts the mod as the loader does, inside a test's sandbox: a temporary ModsFolder, a fresh
 * engine and loader, the menu, and on request the item database and the small world.
 */
using System;
using System.IO;
using TLDLoader;
using UnityEngine;
using Overhaul = global::LongHaulOverhaul.LongHaulOverhaul;

namespace LongHaulOverhaul.Tests
{
    public static class TestHost
    {
        /// <summary>A new temporary ModsFolder, a fresh engine and loader, and the mod loaded into it.</summary>
        public static Overhaul LoadMod(Action<string> beforeStart = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "lho-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            EngineHost.Reset();
            ModLoader.Reset();
            ModLoader.ModsFolder = folder;
            beforeStart?.Invoke(folder);
            var mod = new Overhaul();
            ModLoader.Load(mod);
            return mod;
        }

        /// <summary>Loads the mod and runs the menu (OnMenuLoad) for a few frames.</summary>
        public static Overhaul StartMenu(Action<string> beforeStart = null)
        {
            Overhaul mod = LoadMod(beforeStart);
            ModLoader.MenuLoad();
            EngineHost.Run(3);
            return mod;
        }

        /// <summary>Starts the menu, makes the item database (DbLoad), loads the world (OnLoad) and runs a few frames.</summary>
        public static GameHost.World StartGame(Action<string> beforeStart = null)
        {
            StartMenu(beforeStart);
            GameHost.CreateDatabase();
            ModLoader.DatabaseLoaded();
            EngineHost.Run(2);
            GameHost.World world = GameHost.LoadWorld();
            ModLoader.GameLoad();
            EngineHost.Run(3);
            return world;
        }

        public static string ConfigFile(Mod mod) => Path.Combine(ModLoader.GetModConfigFolder(mod), "Settings.cfg");
    }
}
