/*
 * Plain stand-in for the mod loader, written from the mod's calls (ModsFolder,
 * GetModConfigFolder, LoadedMods) plus the loader's part that the example and the tests share:
 * it keeps the loaded mods, calls OnMenuLoad at the menu, DbLoad once the item database exists,
 * OnLoad when a game loads, Update/FixedUpdate/OnGUI each frame, and Config from its OnGUI while
 * a mod's settings screen is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TLDLoader
{
    public static class ModLoader
    {
        /// <summary>The folder the mods live in; the host sets it.</summary>
        public static string ModsFolder { get; set; } = Path.Combine(Environment.CurrentDirectory, "Mods");

        public static List<Mod> LoadedMods { get; } = new List<Mod>();

        /// <summary>The mod whose settings screen is open, or null.</summary>
        public static Mod SettingsOpenFor { get; private set; }

        private static GameObject loaderObject;

        public static string GetModConfigFolder(Mod mod) => Path.Combine(ModsFolder, "Config", mod.ID);

        /// <summary>Adds a mod to the loaded list and runs its assembly's load-time initializers.</summary>
        public static void Load(Mod mod)
        {
            LoadedMods.Add(mod);
            EngineHost.RunInitializers(mod.GetType().Assembly);
        }

        /// <summary>The main menu loads: the loader's object starts its frame callbacks and LoadInMenu mods get OnMenuLoad.</summary>
        public static void MenuLoad()
        {
            if (loaderObject == null)
            {
                loaderObject = new GameObject("ModLoader");
                loaderObject.AddComponent<ModLoaderBehaviour>();
                UnityEngine.Object.DontDestroyOnLoad(loaderObject);
            }
            foreach (Mod mod in LoadedMods.ToArray())
            {
                if (mod.LoadInMenu)
                {
                    Call(mod, mod.OnMenuLoad);
                }
            }
        }

        /// <summary>The game's item database exists: LoadInDB mods get DbLoad.</summary>
        public static void DatabaseLoaded()
        {
            foreach (Mod mod in LoadedMods.ToArray())
            {
                if (mod.LoadInDB)
                {
                    Call(mod, mod.DbLoad);
                }
            }
        }

        /// <summary>A game has loaded: every mod gets OnLoad.</summary>
        public static void GameLoad()
        {
            foreach (Mod mod in LoadedMods.ToArray())
            {
                Call(mod, mod.OnLoad);
            }
        }

        public static void OpenSettings(Mod mod) => SettingsOpenFor = mod;

        public static void CloseSettings() => SettingsOpenFor = null;

        /// <summary>Forgets the loaded mods and the loader's object (the engine's objects are dropped by EngineHost.Reset).</summary>
        public static void Reset()
        {
            LoadedMods.Clear();
            SettingsOpenFor = null;
            loaderObject = null;
        }

        internal static void Call(Mod mod, Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ModLoader] {mod.ID}: {ex}");
            }
        }
    }

    /// <summary>The loader's object in the world: hands the frame callbacks to every loaded mod.</summary>
    public class ModLoaderBehaviour : MonoBehaviour
    {
        private void Update()
        {
            foreach (Mod mod in ModLoader.LoadedMods.ToArray())
            {
                ModLoader.Call(mod, mod.Update);
            }
        }

        private void FixedUpdate()
        {
            foreach (Mod mod in ModLoader.LoadedMods.ToArray())
            {
                ModLoader.Call(mod, mod.FixedUpdate);
            }
        }

        private void OnGUI()
        {
            foreach (Mod mod in ModLoader.LoadedMods.ToArray())
            {
                ModLoader.Call(mod, mod.OnGUI);
            }
            Mod open = ModLoader.SettingsOpenFor;
            if (open != null)
            {
                GUI.Show("== Settings: " + open.Name + " ==");
                ModLoader.Call(open, open.Config);
            }
        }
    }
}
