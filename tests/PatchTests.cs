/*
 * Jobs 32-40: the Harmony patches of the game's methods, seen through the game stand-ins' own
 * frame loop and callers once the mod has patched them after the menu.
 */
using System.Collections.Generic;
using System.Reflection;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Patches;
using UnityEngine;
using Xunit;

namespace LongHaulOverhaul.Tests
{
    /// <summary>
    /// These tests drive the game's own frame loop after the mod has patched it. They set inputs
    /// and velocities directly, step frames, and then read gear, brake, wheel and engine fields to
    /// see what the patches did.
    /// </summary>
    public class PatchTests
    {
        /// <summary>Starts the game with the player in the truck, its engine running.</summary>
        private static GameHost.World DriveTruck()
        {
            GameHost.World world = TestHost.StartGame();
            GameHost.EnterCar(world.Truck);
            world.Truck.Engine.running = true;
            // Three frames pass before returning, so that entering the car and the running engine
            // have taken effect.
            EngineHost.Run(3);
            return world;
        }

        /// <summary>
        /// Holds the pedals each frame as the player does, while the truck's forward speed moves
        /// 0.1 m/s a frame to the given speed, and then for the given seconds more.
        /// </summary>
        private static void Drive(carscript car, float throttle, float brake, float speed, float seconds = 1f)
        {
            // The seconds become a frame count through the host's frame time; for example, if
            // FrameTime were 0.02, then 0.04 s would round to 2 frames.
            int frames = Mathf.RoundToInt(seconds / EngineHost.FrameTime);
            while (frames > 0)
            {
                // The pedals are set again before every step, so each frame sees the held values.
                car.ithrottle = throttle;
                car.ibrake = brake;
                float now = car.RB.velocity.z;
                // Velocity is forced along z only and moves at most 0.1 m/s per frame toward the
                // target. Going from 0 to 15 takes 150 frames before the counted seconds begin.
                car.RB.velocity = new Vector3(0f, 0f, Mathf.MoveTowards(now, speed, 0.1f));
                // Frames only count down once the speed equals the target, so the seconds are
                // spent holding that speed. MoveTowards returns the target itself once within 0.1,
                // so the equality does become true.
                frames -= now == speed ? 1 : 0;
                EngineHost.Step();
            }
        }

        /// <summary>
        /// Reads a private instance field by name through reflection, and throws if the field is
        /// missing or is not of type T.
        /// </summary>
        private static T Private<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        [Fact]
        public void GearboxShiftsUpAsTheTruckSpeedsUp() => Sandbox.Run(() =>
        {
            carscript truck = DriveTruck().Truck;
            Assert.Equal(0, truck.gear);

            // A short burst of throttle from standstill takes the truck out of neutral into first
            // gear.
            Drive(truck, 1f, 0f, 0f, 0.04f);
            Assert.Equal(1, truck.gear);

            // Holding 15 m/s for a second lets the gearbox climb to third.
            Drive(truck, 1f, 0f, 15f);
            Assert.Equal(3, truck.gear);

            // A boost with the dynamic torque curve off starts no test, so first gear isn't forced.
            ConfigManager.Settings.EnableDynamicTorqueCurve = false;
            truck.Engine.actualFuel = 1.2f;
            Drive(truck, 1f, 0f, 15f, 0.5f);
            Assert.Equal(3, truck.gear);
        });

        [Fact]
        public void GearMapOrdersForwardGearsByRatioWhateverTheArrayOrder() => Sandbox.Run(() =>
        {
            GameHost.World world = DriveTruck();
            // A second truck with physical gears -1 to 5 with ratios -4.5, 0, 1, 3.2, 5, 2.1, 1.4,
            // entered with its engine running while manual is forced, past the entered-car event.
            carscript truck = Object.Instantiate(world.Truck, new Vector3(10f, 0.5f, 0f), Quaternion.identity);
            var gears = new List<carscript.gearc>();
            // Array index 0 is physical gear -1 and index 1 is gear 0. In array order the forward
            // ratios are 1, 3.2, 5, 2.1 and 1.4 for physical gears 1 to 5.
            foreach (float ratio in new[] { -4.5f, 0f, 1f, 3.2f, 5f, 2.1f, 1.4f })
            {
                gears.Add(new carscript.gearc { ratio = ratio });
            }
            typeof(carscript).GetField("gears", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(truck, gears.ToArray());
            settingsscript.s.S.BForceManual = true;
            GameHost.ExitCar();
            GameHost.EnterCar(truck);
            EngineHost.RunSeconds(2.5f);
            settingsscript.s.S.BForceManual = false;

            // Ordered by ratio from highest, the forward gears are 5, 3.2, 2.1, 1.4 and 1, at
            // physical gears 3, 2, 4, 5 and 1. First gear by ratio is therefore physical gear 3.
            Drive(truck, 1f, 0f, 0f, 0.04f);
            Assert.Equal(3, truck.gear);

            // Holding 15 m/s ends in physical gear 4, with ratio 2.1. That is the third gear by
            // ratio, the same rank the stock truck reaches at this speed.
            Drive(truck, 1f, 0f, 15f);
            Assert.Equal(4, truck.gear);
        });

        [Fact]
        public void RpmTargetShiftsUpOverTheBandAndDownUnderIt() => Sandbox.Run(() =>
        {
            carscript truck = DriveTruck().Truck;
            ConfigManager.Settings.AutoShiftMode = "RPM Target";
            // Target 1750 rpm, band 1000 to 2500.
            ConfigManager.Settings.RpmTargetPercentage = 70f;
            ConfigManager.Settings.RpmTargetTolerance = 30f;

            // In RPM Target mode, 8.5 m/s settles in second gear, and slowing to 2.8 m/s brings
            // the truck back to first.
            Drive(truck, 1f, 0f, 8.5f);
            Assert.Equal(2, truck.gear);

            Drive(truck, 1f, 0f, 2.8f);
            Assert.Equal(1, truck.gear);
        });

        [Fact]
        public void BrakeAgainstTravelBrakesInNeutralAndNoPedalsCoast() => Sandbox.Run(() =>
        {
            carscript truck = DriveTruck().Truck;
            Drive(truck, 1f, 0f, 12f);
            Assert.True(truck.gear > 1);

            // Braking while still rolling forward at 12 m/s drops the gearbox to neutral within
            // the one counted frame. The brake reads a full 1 even though the pedal is at 0.5, and
            // the brake-only wheels get 3000 brake torque.
            Drive(truck, 0f, 0.5f, 12f, 0.02f);
            Assert.Equal(0, truck.gear);
            Assert.Equal(1f, truck.brake);
            Assert.Equal(3000f, truck.WHBrakeOnly[0].brakeTorque);

            // With both pedals released the truck stays in neutral with the brake at zero, so it
            // coasts.
            Drive(truck, 0f, 0f, 12f, 0.02f);
            Assert.Equal(0, truck.gear);
            Assert.Equal(0f, truck.brake);
        });

        [Fact]
        public void RollingBackUnderThrottleTakesFirstAndHoldsTheDrivenWheels() => Sandbox.Run(() =>
        {
            carscript truck = DriveTruck().Truck;
            Drive(truck, 1f, 0f, 12f);
            Assert.True(truck.gear > 1);

            // The velocity is set to -3 before Drive so the target is already reached and the
            // counted frame starts at once. Otherwise Drive would ramp from 12 down to -3 over 150
            // frames.
            truck.RB.velocity = new Vector3(0f, 0f, -3f);
            Drive(truck, 1f, 0f, -3f, 0.02f);
            Assert.Equal(1, truck.gear);
            // Both driven wheels hold 2000 brake torque while rolling back in first, and the hold
            // is released at standstill.
            Assert.Equal(2000f, truck.WHDriven[0].brakeTorque);
            Assert.Equal(2000f, truck.WHDriven[1].brakeTorque);

            truck.RB.velocity = Vector3.zero;
            Drive(truck, 1f, 0f, 0f, 0.02f);
            Assert.Equal(0f, truck.WHDriven[0].brakeTorque);
        });

        [Fact]
        public void BrakingToAStopTakesReverseAndThrottleRollingBackBrakesInNeutralThenTakesFirst() => Sandbox.Run(() =>
        {
            carscript truck = DriveTruck().Truck;
            Drive(truck, 1f, 0f, 12f);
            // Braking from 12 m/s to a stop and holding it for a second ends in reverse, with the
            // brake value at 0.
            Drive(truck, 0f, 1f, 0f);
            Assert.Equal(-1, truck.gear);
            Assert.Equal(0f, truck.brake);

            // Throttle while rolling back at -3 in reverse first gives neutral and full brake,
            // then first gear once the truck has stopped.
            truck.RB.velocity = new Vector3(0f, 0f, -3f);
            Drive(truck, 1f, 0f, -3f, 0.04f);
            Assert.Equal(0, truck.gear);
            Assert.Equal(1f, truck.brake);

            Drive(truck, 1f, 0f, 0f, 0.02f);
            Assert.Equal(1, truck.gear);
        });

        [Fact]
        public void EngineBrakeIsOffUnderThrottleAndRpmIsCapped() => Sandbox.Run(() =>
        {
            GameHost.World world = TestHost.StartGame();
            GameHost.EnterCar(world.Truck);
            // A separate engine named Generator shows engine braking at 2000 rpm. Its brake output
            // drops to zero once the entered truck's throttle is 1.
            enginescript engine = new GameObject("Generator").AddComponent<enginescript>();
            engine.running = true;
            engine.rpm = 2000f;
            EngineHost.Step();
            Assert.True(engine.brakeOutput > 0f);

            world.Truck.ithrottle = 1f;
            EngineHost.Step();
            Assert.Equal(0f, engine.brakeOutput);

            engine.rpm = 9000f;
            EngineHost.Step();
            // 9000 rpm is pulled down to maxRpm times RpmCapOffsetMultiplier in one step. With
            // EnableEngineFix off the engine is left above 8000.
            Assert.Equal(engine.maxRpm * ConfigManager.Settings.RpmCapOffsetMultiplier, engine.rpm);

            ConfigManager.Settings.EnableEngineFix = false;
            engine.rpm = 9000f;
            EngineHost.Step();
            Assert.True(engine.rpm > 8000f);
        });

        [Fact]
        public void PauseFixLeavesBodiesAloneAndUnpauseAlwaysRuns() => Sandbox.Run(() =>
        {
            GameHost.World world = TestHost.StartGame();
            GameObject crate = new GameObject("Crate");
            Rigidbody crateBody = crate.AddComponent<Rigidbody>();
            setcenterofmass com = crate.AddComponent<setcenterofmass>();

            // With the pause fix on, pausing through setcenterofmass and the main script leaves
            // both the truck's body and the crate's body non-kinematic. With the fix off, both
            // turn kinematic.
            com.Pause();
            world.Main.PauseRBs();
            Assert.False(world.Truck.RB.isKinematic);
            Assert.False(crateBody.isKinematic);

            ConfigManager.Settings.EnableRBPauseFix = false;
            com.Pause();
            world.Main.PauseRBs();
            Assert.True(world.Truck.RB.isKinematic);
            Assert.True(crateBody.isKinematic);

            // The fix is switched back on before unpausing, and bodies made kinematic while it was
            // off still come back, so unpausing runs whatever the setting.
            ConfigManager.Settings.EnableRBPauseFix = true;
            world.Main.UnPauseRBs();
            com.UnPause();
            Assert.False(world.Truck.RB.isKinematic);
            Assert.False(crateBody.isKinematic);
        });

        [Fact]
        public void PostProcessUpdateIsSkippedWhenDisabled() => Sandbox.Run(() =>
        {
            TestHost.StartMenu();
            postprocesscontrol post = new GameObject("PostProcess").AddComponent<postprocesscontrol>();
            EngineHost.Run(3);
            // The private updates counter is 3 after three frames. With DisablePostProcessUpdate
            // set it stays at 3 over three more frames, so the game's update is skipped entirely.
            Assert.Equal(3, Private<int>(post, "updates"));

            ConfigManager.Settings.DisablePostProcessUpdate = true;
            EngineHost.Run(3);
            Assert.Equal(3, Private<int>(post, "updates"));
        });

        [Fact]
        public void SandstormDoesNothingWhileDisabled() => Sandbox.Run(() =>
        {
            TestHost.StartMenu();
            // The setting is on before the storm component exists, so it never starts and takes no
            // wind steps. Once the setting is off, three frames add six wind steps.
            ConfigManager.Settings.DisableSandstorm = true;
            sandstormscript storm = new GameObject("Sandstorm").AddComponent<sandstormscript>();
            EngineHost.Run(3);
            Assert.False(Private<bool>(storm, "started"));
            Assert.Equal(0, Private<int>(storm, "windSteps"));

            ConfigManager.Settings.DisableSandstorm = false;
            EngineHost.Run(3);
            Assert.Equal(6, Private<int>(storm, "windSteps"));
        });

        [Fact]
        public void PouringSpeedsUpByShareAndResetsWhenThePourStops() => Sandbox.Run(() =>
        {
            GameHost.World world = TestHost.StartGame();
            // The can holds 6 fuel and 2 oil, 8 in all, so fuel makes up 75% of its contents.
            tankscript can = new GameObject("Canister").AddComponent<tankscript>();
            can.F.fluids.Add(new mainscript.fluid { type = mainscript.fluidenum.fuel, amount = 6f });
            can.F.fluids.Add(new mainscript.fluid { type = mainscript.fluidenum.oil, amount = 2f });
            tankscript tank = new GameObject("Tank").AddComponent<tankscript>();
            tankcapscript cap = tank.gameObject.AddComponent<tankcapscript>();
            cap.Tank = tank;

            // Holding the left button and calling DrinkFill every frame pours from the can through
            // the cap into the tank.
            EngineHost.HoldMouseButton(0);
            for (int i = 0; i < 50; i++)
            {
                EngineHost.Step();
                world.Player.DrinkFill(can, cap, false);
            }
            // The game pours 1 a second, 1 in these 50 frames; 1.02 compounding each frame gives about 1.73.
            Assert.InRange(tank.F.GetAmount(), 1.7f, 1.75f);
            // No fluid is made or lost: tank and can still add up to 8, and the tank's fuel share
            // matches the can's 0.75 to two decimals.
            Assert.Equal(8f, tank.F.GetAmount() + can.F.GetAmount(), 3);
            Assert.Equal(0.75f, tank.F.GetPercent(mainscript.fluidenum.fuel), 2);

            // After releasing the button, one more DrinkFill call resets the multiplier to 1 and
            // the start time to -1, so the next pour starts from the base rate.
            EngineHost.ReleaseMouseButton(0);
            EngineHost.Step();
            world.Player.DrinkFill(can, cap, false);
            Assert.Equal(1f, PourPatch.CurrentMultiplier);
            Assert.Equal(-1f, PourPatch.PourStartTime);
        });

        [Fact]
        public void OfferedOverhauledGroundNoisesStopTheParticlesAndVanillaRunsThem() => Sandbox.Run(() =>
        {
            TestHost.StartMenu();
            GameObject ground = new GameObject("Ground");
            talajnezo noises = ground.AddComponent<talajnezo>();
            // The dust system is given 10 particles, so that clearing them can be checked.
            noises.ps = new GameObject("Dust").AddComponent<ParticleSystem>();
            noises.grasstrail = new GameObject("GrassTrail").AddComponent<ParticleSystem>();
            noises.grasss = new[] { new GameObject("Grass").AddComponent<ParticleSystem>() };
            noises.ps.Emit(10);
            // Picking the second of ConfigSettings' offered options stops all three systems,
            // disables their emission and clears the dust particles. It also caches no warning
            // about GroundNoisesLevel.
            ConfigManager.Settings.GroundNoisesLevel = ConfigSettings.GroundNoisesOptions[1];
            EngineHost.Run(3);

            foreach (ParticleSystem system in new[] { noises.ps, noises.grasstrail, noises.grasss[0] })
            {
                Assert.True(system.isStopped);
                Assert.False(system.emission.enabled);
            }
            Assert.Equal(0, noises.ps.particleCount);
            // DebugLogManager's private static warningCache holds warnings that have not been
            // written yet, and it is read here through reflection.
            var warnings = (List<string>)typeof(DebugLogManager).GetField("warningCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.DoesNotContain(warnings, w => w.Contains("GroundNoisesLevel"));

            // Switching back to Vanilla starts the particles playing again.
            ConfigManager.Settings.GroundNoisesLevel = "Vanilla";
            EngineHost.Run(3);
            Assert.True(noises.ps.isPlaying);
            Assert.True(noises.grasstrail.emission.enabled);
        });

        [Fact]
        public void OverhauledWheelsRefreshSizeOnceASecondAndTrailerWheelsSkipGraphics() => Sandbox.Run(() =>
        {
            GameHost.World world = TestHost.StartGame();
            wheelgraphicsscript truckWheel = world.Truck.WHDriven[0].GetComponent<wheelgraphicsscript>();
            wheelgraphicsscript trailerWheel = world.Trailer1.GetComponentInChildren<wheelgraphicsscript>();
            truckWheel.W.rpm = 100f;
            trailerWheel.W.rpm = 100f;
            Quaternion trailerTurn = trailerWheel.T.localRotation;
            Quaternion truckTurn = truckWheel.T.localRotation;

            // The truck wheel takes up the new mass within 60 frames. The next change is still
            // missing after 0.5 s but is there after another 0.6 s, so refreshes are about a
            // second apart.
            world.Main.kerekagyProperties[0].mass = 55f;
            for (int i = 0; i < 60 && truckWheel.W.mass != 55f; i++)
            {
                EngineHost.Step();
            }
            Assert.Equal(55f, truckWheel.W.mass);
            world.Main.kerekagyProperties[0].mass = 66f;
            EngineHost.RunSeconds(0.5f);
            Assert.Equal(55f, truckWheel.W.mass);
            EngineHost.RunSeconds(0.6f);
            Assert.Equal(66f, truckWheel.W.mass);

            // With rpm at 100 the truck wheel's graphic turns, while the trailer wheel's stays
            // where it was.
            Assert.NotEqual(truckTurn, truckWheel.T.localRotation);
            Assert.Equal(trailerTurn, trailerWheel.T.localRotation);
        });

        [Fact]
        public void WheelLevelsFollowSettingChangesAndCulling() => Sandbox.Run(() =>
        {
            GameHost.World world = TestHost.StartGame();
            wheelgraphicsscript wheel = world.Truck.WHDriven[0].GetComponent<wheelgraphicsscript>();
            wheel.W.rpm = 100f;
            ConfigManager.Settings.WheelPhysicsLevel = "Vanilla";
            // Each level is set on the settings object and then announced through
            // NotifySettingChanged, the path the settings screen's changes also take.
            ConfigManager.NotifySettingChanged(nameof(ConfigSettings.WheelPhysicsLevel), "Vanilla");
            ConfigManager.Settings.WheelGraphicsLevel = "Disabled";
            ConfigManager.NotifySettingChanged(nameof(ConfigSettings.WheelGraphicsLevel), "Disabled");
            Quaternion turn = wheel.T.localRotation;

            // At the Vanilla physics level the mass is taken in a single step, and with graphics
            // Disabled the wheel does not turn.
            world.Main.kerekagyProperties[0].mass = 55f;
            EngineHost.Step();
            Assert.Equal(55f, wheel.W.mass);
            Assert.Equal(turn, wheel.T.localRotation);

            // Once size culling is on, a new mass is still not taken after 1.5 s.
            WheelGraphicsPatch.SetSizeCulling(wheel, true);
            world.Main.kerekagyProperties[0].mass = 66f;
            EngineHost.RunSeconds(1.5f);
            Assert.Equal(55f, wheel.W.mass);
        });

        [Fact]
        public void WheelscriptRefreshesOnceASecondUnlessCulled() => Sandbox.Run(() =>
        {
            TestHost.StartGame();
            wheelscript wheel = new GameObject("Felni").AddComponent<wheelscript>();
            // The first step gives a radius of 0.4 from the new wheelscript's own values.
            EngineHost.Step();
            Assert.Equal(0.4f, wheel.data.GetFloat("radius"));

            // While culled, the wheel ignores the new rim radius for 2 s.
            WheelScriptPatch.SetCullingStatus(wheel, true);
            wheel.felniRadius = 0.6f;
            EngineHost.RunSeconds(2f);
            Assert.Equal(0.4f, wheel.data.GetFloat("radius"));

            WheelScriptPatch.SetCullingStatus(wheel, false);
            // After unculling, a tyre part is attached by hand. Within 1.1 s the data takes the
            // tyre's radius of 0.7, not felniRadius, and takes slip2 as s2.
            gumiscript tyre = new GameObject("Gumi").AddComponent<gumiscript>();
            tyre.radius = 0.7f;
            tyre.slip2 = 1.3f;
            wheel.gumi.part = tyre.gameObject.AddComponent<partscript>();
            wheel.gumi.part.p = tyre.gameObject.AddComponent<partpropertiesscript>();
            wheel.gumi.part.p.gumi = tyre;
            EngineHost.RunSeconds(1.1f);
            Assert.Equal(0.7f, wheel.data.GetFloat("radius"));
            Assert.Equal(1.3f, wheel.data.GetFloat("s2"));
        });
    }
}
