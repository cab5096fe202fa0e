/*
 * The short program that does the loader's and the game's part: it sets the mods folder, loads
 * the mod into the loader stand-in, runs the menu with the settings screen open, makes the item
 * database, loads the small world, puts the player into the truck, drives and brakes, pauses and
 * resumes, leaves the truck and quits, printing what the mod draws and where its files went.
 */
using System;
using System.IO;
using System.Linq;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.Utility;
using TLDLoader;
using UnityEngine;
using Overhaul = LongHaulOverhaul.LongHaulOverhaul;

public static class Program
{
    public static void Main(string[] args)
    {
        ModLoader.ModsFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "Mods");
        Directory.CreateDirectory(ModLoader.ModsFolder);
        var mod = new Overhaul();
        ModLoader.Load(mod);
        Console.WriteLine($"Loaded {mod.Name} {mod.Version} by {mod.Author} ({mod.ID}); mods folder {ModLoader.ModsFolder}");

        // The main menu, with the mod's settings screen open.
        ModLoader.MenuLoad();
        ModLoader.OpenSettings(mod);
        EngineHost.Run(3);
        EngineHost.Click("▶ TrailerBrakes");
        EngineHost.Run(1);
        EngineHost.Type("InputBox_BrakeForce", "450");
        EngineHost.PressKey(KeyCode.Return);
        EngineHost.Run(2);
        Section("Settings screen");
        Console.WriteLine(EngineHost.ScreenText);
        Console.WriteLine($"Settings.cfg: {File.ReadLines(Path.Combine(ModLoader.GetModConfigFolder(mod), "Settings.cfg")).First(l => l.StartsWith("BrakeForce="))}");
        // The HUD is off by default: the user turns it on with two of its panels in its group.
        foreach (string label in new[] { "▶ HUD (May lower FPS)", "Enable HUD: OFF", "Show Auto-Shift Engine Data: OFF", "Show Auto-Shift Gear Data: OFF" })
        {
            EngineHost.Click(label);
            EngineHost.Run(1);
        }
        ModLoader.CloseSettings();

        // The item database, then a saved game with a truck and two trailers.
        GameHost.CreateDatabase();
        ModLoader.DatabaseLoaded();
        EngineHost.Run(2);
        GameHost.World world = GameHost.LoadWorld();
        ModLoader.GameLoad();
        EngineHost.Run(5);

        Section("Trailer chains");
        foreach (var chain in TrailerListDataStore.OrderedTrailerList)
        {
            Console.WriteLine($"tow car {chain.Value.Item1.name}: " + string.Join(" -> ", chain.Value.Item2.Select(id =>
                $"{id} (brake factor {TrailerListDataStore.BrakeForceDistribution[id]:0.00})")));
        }

        // The player enters the truck and drives.
        GameHost.EnterCar(world.Truck);
        world.Truck.Engine.running = true;
        EngineHost.RunSeconds(3f);
        Section("Scripts after entering the truck");
        PrintScripts(world.Truck.gameObject);
        PrintScripts(world.Trailer1);
        PrintScripts(world.Trailer2);

        world.Truck.ithrottle = 1f;
        for (int i = 0; i < 7; i++)
        {
            world.Truck.RB.velocity += world.Truck.transform.forward * 3f;
            EngineHost.RunSeconds(1f);
            Console.WriteLine($"speed {world.Truck.speed:0.0} km/h, gear {world.Truck.gear}, engine {world.Truck.Engine.rpm:0} rpm");
        }
        Console.WriteLine($"driven wheel grip x{world.Truck.WHDriven[0].forwardFriction.stiffness:0.00} (traction control), pallet frozen {world.Pallet.GetComponent<Rigidbody>().isKinematic}");
        Section("HUD while driving");
        Console.WriteLine(EngineHost.ScreenText);

        world.Truck.ithrottle = 0f;
        EngineHost.HoldKey(ConfigManager.Settings.TrailerBrakeKey);
        EngineHost.Run(10);
        Section("Trailer brakes with the brake key held");
        PrintBrakes(world);
        EngineHost.ReleaseKey(ConfigManager.Settings.TrailerBrakeKey);
        EngineHost.Run(10);
        PrintBrakes(world);

        Section("Pause and resume");
        // The game's pause also pauses the Rigidbodies; the mod's RB pause fix skips that.
        Time.timeScale = 0f;
        world.Main.PauseRBs();
        EngineHost.Run(10);
        Console.WriteLine($"paused: truck kinematic {world.Truck.RB.isKinematic}");
        Time.timeScale = 1f;
        world.Main.UnPauseRBs();
        EngineHost.Run(10);
        Console.WriteLine($"resumed: truck kinematic {world.Truck.RB.isKinematic}, velocity {world.Truck.RB.velocity}");

        GameHost.ExitCar();
        EngineHost.RunSeconds(3f);
        Section("Scripts after leaving the truck");
        PrintScripts(world.Truck.gameObject);
        PrintScripts(world.Trailer1);
        Console.WriteLine($"pallet frozen {world.Pallet.GetComponent<Rigidbody>().isKinematic}");

        EngineHost.Quit();
        EngineHost.Run(1);
        Section("Files");
        foreach (string file in Directory.GetFiles(ModLoader.ModsFolder, "*", SearchOption.AllDirectories))
        {
            Console.WriteLine(Path.GetRelativePath(ModLoader.ModsFolder, file));
        }
    }

    private static void Section(string title) => Console.WriteLine($"{Environment.NewLine}=== {title} ===");

    private static void PrintScripts(GameObject go) =>
        Console.WriteLine($"{go.name}: " + string.Join(", ", go.GetComponents<MonoBehaviour>()
            .Where(c => c.GetType().Namespace?.StartsWith("LongHaulOverhaul") == true).Select(c => c.GetType().Name)));

    private static void PrintBrakes(GameHost.World world)
    {
        foreach (GameObject trailer in new[] { world.Trailer1, world.Trailer2 })
        {
            var wheels = trailer.GetComponentsInChildren<WheelCollider>();
            var lamp = trailer.GetComponentInChildren<rearlights>().FLamp[0].material;
            Console.WriteLine($"{trailer.name}: wheel brake torque {wheels[0].brakeTorque:0}, lamp {lamp.name}");
        }
    }
}
