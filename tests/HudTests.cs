/*
 * Jobs 30-31: the HUD overlay that HUDManager draws in OnGUI, and the auto-shift telemetry that
 * AutoShiftMonitoringPatch copies into AutoShiftDiagnosticsData while the HUD is on.
 */
using System.IO;
using System.Reflection;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.Utility;
using LongHaulOverhaul.VehicleScripts;
using UnityEngine;
using Xunit;

namespace LongHaulOverhaul.Tests
{
    public class HudTests
    {
        /// <summary>
        /// These are names of ConfigSettings bool fields set by reflection, so each must match a
        /// public field exactly. GetField gives null for an unknown name, and SetValue on that null
        /// then throws.
        /// </summary>
        private static readonly string[] Panels =
        {
            "ShowTractionControlDiagnostics", "ShowSwayReductionDiagnostics", "ShowBrakingDiagnostics",
            "ShowHeldItemDiagnostics", "ShowAutoShiftEngineData", "ShowAutoShiftGearData", "ShowAutoShiftInputData",
            "ShowAutoShiftStateData", "ShowMaxWheelTorqueDiagnostics", "ShowRPMTargetDiagnostics",
        };

        /// <summary>Changes a toggle the way the settings screen does: set it, save, announce it.</summary>
        private static void Set(string name, bool value)
        {
            typeof(ConfigSettings).GetField(name).SetValue(ConfigManager.Settings, value);
            ConfigManager.SaveToConfigFile();
            ConfigManager.NotifySettingChanged(name, value);
        }

        /// <summary>Starts the game with the HUD and every panel on and the player driving the truck.</summary>
        private static GameHost.World Drive()
        {
            GameHost.World world = TestHost.StartGame();
            Set("EnableHUD", true);
            foreach (string panel in Panels)
            {
                Set(panel, true);
            }
            // No wait here: each caller runs at least 2 s, long enough for the car monitor's poll
            // to see the truck.
            GameHost.EnterCar(world.Truck);
            world.Truck.Engine.running = true;
            world.Truck.ithrottle = 1f;
            return world;
        }

        [Fact]
        public void HudDrawsEveryPanelFromTheTruckBeingDriven() => Sandbox.Run(() =>
        {
            GameHost.World world = Drive();
            // The save ID set here is what the trailer line must show as Save ID: 7.
            world.Trailer1.GetComponent<tosaveitemscript>().idInSave = 7;
            // Placing the player 3 m from Trailer1 while holding Grip1 gives the held-item panel a
            // nearby trailer and a matched grip.
            world.Player.transform.position = world.Trailer1.transform.position + new Vector3(0f, 0f, 3f);
            world.Player.pickedUp = world.Grip1.GetComponent<pickupable>();
            EngineHost.RunSeconds(3f);

            string screen = EngineHost.ScreenText;
            Assert.Contains("HUD Display Active", screen);
            Assert.Contains("Current Time: ", screen);
            // 50.0 fits a 0.02 s frame, the same rate the FPS test below reads as its maximum.
            Assert.Contains("Smoothed FPS: 50.0", screen);
            // The HUD formats these with F2, two decimals, so the expected text is built from the
            // same live values with the same format.
            Assert.Contains($"Max Forward Traction: {world.Truck.GetComponent<TractionControl>().MaxForwardTraction:F2}", screen);
            Assert.Contains("Sway Reduction: Active", screen);
            Assert.Contains("Using Input: False", screen);
            Assert.Contains($"Trailer: {world.Trailer1.name} (Object ID: {world.Trailer1.GetInstanceID()}, Save ID: 7)", screen);
            Assert.Contains($"Matched Grip: {world.Grip1.name} (Object ID: {world.Grip1.GetInstanceID()})", screen);
            Assert.Contains($"Max RPM: {world.Truck.Engine.maxRpm:F2}", screen);
            Assert.Contains($"Current Gear: {world.Truck.gear}", screen);
            Assert.Contains("Throttle Pressed: True", screen);
            Assert.Contains("Gear 1: RPM ", screen);
            Assert.Contains("Raw Torque Curve:", screen);
            // Checks that the torque panel found data and did not print its fallback message.
            Assert.DoesNotContain("torque data available", screen);
            Assert.Contains("Target RPM: ", screen);
        });

        [Fact]
        public void TelemetryCopiesTheCarAndEngineWhileTheHudIsOnAndClearsWhenOff() => Sandbox.Run(() =>
        {
            GameHost.World world = Drive();
            EngineHost.RunSeconds(2f);
            // Reads private carscript fields by reflection, and the cast needs each one to be a
            // float.
            float Private(string name) => (float)typeof(carscript).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world.Truck);

            Assert.Equal(world.Truck.Engine.maxRpm, AutoShiftDiagnosticsData.EngineMaxRpm);
            Assert.Equal(world.Truck.Engine.running, AutoShiftDiagnosticsData.EngineRunning);
            Assert.Equal(world.Truck.gear, AutoShiftDiagnosticsData.CurrentGear);
            Assert.Equal(Private("transMissionLerp"), AutoShiftDiagnosticsData.TransmissionLerp);
            Assert.Equal(Private("maxTorque"), AutoShiftDiagnosticsData.MaxTorque);
            Assert.True(AutoShiftDiagnosticsData.MaxTorque > 0f);
            Assert.True(AutoShiftDiagnosticsData.PressedForward);
            Assert.Equal(world.Truck.Engine.consumedFuel, AutoShiftDiagnosticsData.EngineConsumedFuel);
            Assert.Equal(world.Truck.Engine.gas, AutoShiftDiagnosticsData.EngineGas);
            Assert.True(AutoShiftDiagnosticsData.EngineGas > 0f);

            // Turning the HUD off must clear the copied telemetry within one frame: numbers back
            // to zero, the gear to 0 and the forward flag to false.
            Set("EnableHUD", false);
            EngineHost.Run(1);
            Assert.DoesNotContain("HUD Display Active", EngineHost.ScreenText);
            Assert.Equal(0f, AutoShiftDiagnosticsData.EngineMaxRpm);
            Assert.Equal(0f, AutoShiftDiagnosticsData.EngineSuppliedFuel);
            Assert.Equal(0, AutoShiftDiagnosticsData.CurrentGear);
            Assert.False(AutoShiftDiagnosticsData.PressedForward);
        });

        [Fact]
        public void HudOffDrawsNothingAndPanelsTurnedOffAreLeftOut() => Sandbox.Run(() =>
        {
            TestHost.StartGame();
            // Under default settings the HUD is off after load.
            Assert.DoesNotContain("HUD Display Active", EngineHost.ScreenText);

            Set("EnableHUD", true);
            EngineHost.Run(2);
            string screen = EngineHost.ScreenText;
            Assert.Contains("HUD Display Active", screen);
            // With only EnableHUD turned on, the FPS panel shows and the traction and auto-shift
            // panels stay hidden, so those start off.
            Assert.Contains("FPS Diagnostics:", screen);
            Assert.DoesNotContain("Traction Control Diagnostics:", screen);
            Assert.DoesNotContain("Auto-Shift Engine Data:", screen);

            Set("ShowFPSDiagnostics", false);
            Set("ShowMaxWheelTorqueDiagnostics", true);
            EngineHost.Run(1);
            screen = EngineHost.ScreenText;
            Assert.DoesNotContain("FPS Diagnostics:", screen);
            // Turning on the max wheel torque panel also brings its torque curve graphs.
            Assert.Contains("Max Wheel Torque Diagnostics:", screen);
            Assert.Contains("Torque Curve Graphs:", screen);
        });

        [Fact]
        public void HudTurnedOnInTheSettingsFileShowsFromTheMenu() => Sandbox.Run(() =>
        {
            // HUDManager copies the flags before ConfigManager has read the file; Start reads them again.
            TestHost.StartMenu(folder =>
            {
                string config = Path.Combine(folder, "Config", "LongHaulOverhaul");
                Directory.CreateDirectory(config);
                // The file is written into the game folder before the menu starts.
                // ShowFPSDiagnostics=false lets the check below tell the file's values apart from
                // the defaults, under which the FPS panel shows.
                File.WriteAllText(Path.Combine(config, "Settings.cfg"), "ConfigVersion=V5\nEnableHUD=true\nShowFPSDiagnostics=false\n");
            });
            Assert.Contains("HUD Display Active", EngineHost.ScreenText);
            Assert.DoesNotContain("FPS Diagnostics:", EngineHost.ScreenText);
        });

        [Fact]
        public void CarPanelsFollowBrakingAndShowNotAvailableOnceThePlayerLeaves() => Sandbox.Run(() =>
        {
            GameHost.World world = Drive();
            // Braking at 10 m/s with the throttle released; 2.5 s covers the car monitor's poll
            // and lets the braking panel's flags fill in.
            world.Truck.RB.velocity = new Vector3(0f, 0f, 10f);
            world.Truck.ithrottle = 0f;
            world.Truck.ibrake = 1f;
            EngineHost.RunSeconds(2.5f);
            string screen = EngineHost.ScreenText;
            Assert.Contains("Using Brake Property: True", screen);
            Assert.Contains("Using Wheel Brake Torque: True", screen);
            Assert.Contains("Using Brake Lights: True", screen);
            Assert.Contains("Using Input: True", screen);
            Assert.Contains("Brake Pressed: True", screen);

            // After the exit, 2.5 s lets the monitor's poll drop the truck, and every car-bound
            // panel falls back to its Not Available, Nothing or zero text.
            GameHost.ExitCar();
            EngineHost.RunSeconds(2.5f);
            screen = EngineHost.ScreenText;
            Assert.Contains("Car Script: Not Available", screen);
            Assert.Contains("Traction Control: Not Available", screen);
            Assert.Contains("Sway Reduction: Not Available", screen);
            Assert.Contains("Held Item: Nothing", screen);
            Assert.Contains("Nearby Trailers: 0", screen);
            Assert.Contains("Matched Grip: None", screen);
            Assert.Contains("Logical Gear: N", screen);
        });

        [Fact]
        public void FpsPanelKeepsMaxMinAndAverageOfEveryShownFrame() => Sandbox.Run(() =>
        {
            TestHost.StartMenu();
            Set("EnableHUD", true);
            // Ten frames at the default time are followed by ten at 0.04 s. Max 50.0 is 1/0.02 and
            // min 25.0 is 1/0.04. Avg 37.5 is the mean of per-frame rates, (10 × 50 + 10 × 25) /
            // 20, not 20 frames over 0.6 s, which would be 33.3.
            EngineHost.Run(10);
            EngineHost.FrameTime = 0.04f;
            EngineHost.Run(10);
            string screen = EngineHost.ScreenText;
            Assert.Contains("Max FPS: 50.0", screen);
            Assert.Contains("Min FPS: 25.0", screen);
            Assert.Contains("Avg FPS: 37.5", screen);
        });
    }
}
