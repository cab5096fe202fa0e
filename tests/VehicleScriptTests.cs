/*
 * Jobs 21-29: the vehicle scripts ScriptManager places when the player enters the tow car (and
 * the trailer scripts placed at game load), driven through the loader, frames, the settings file
 * and the settings screen.
 */
using System.IO;
using LongHaulOverhaul.GeneralManagers;
using LongHaulOverhaul.Patches;
using TLDLoader;
using UnityEngine;
using Xunit;

namespace LongHaulOverhaul.Tests
{
    /// <summary>
    /// Each test builds the small world through TestHost in its own process and drives the mod only
    /// from outside. It writes settings lines to Settings.cfg before start, seats the player in the
    /// truck or takes them out, and sets velocities, wheel rpm and rotations on the engine's
    /// objects. It then runs frames or seconds of simulated time and clicks labels on the settings
    /// screen. Start seeds the file, Drive adds the entry and a three-second wait, Leave exits and
    /// waits 2.5 seconds, and ClickSettings opens the screen, a group and then its labels. The
    /// assertions read back friction, velocities, renderers, components and joints.
    /// </summary>
    public class VehicleScriptTests
    {
        /// <summary>Starts the game with these lines in Settings.cfg.</summary>
        private static GameHost.World Start(params string[] settings) => TestHost.StartGame(folder =>
        {
            string config = Path.Combine(folder, "Config", "LongHaulOverhaul");
            Directory.CreateDirectory(config);
            // The version line always comes first and each requested setting follows on its own
            // line; with no arguments the file holds only the version line.
            File.WriteAllText(Path.Combine(config, "Settings.cfg"), "ConfigVersion=V5\n" + string.Join("\n", settings));
        });

        /// <summary>Starts the game, seats the player in the truck and waits for the monitor's poll and the trailers' settling.</summary>
        private static GameHost.World Drive(params string[] settings)
        {
            GameHost.World world = Start(settings);
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            return world;
        }

        /// <summary>Puts a pallet from the item database on the trailer's bed, as cargo.</summary>
        private static GameObject LoadOntoTrailer(GameObject trailer)
        {
            // TransformPoint places the pallet one unit above the trailer's origin along the
            // trailer's own axes, and SetParent with true keeps that world position while making
            // the pallet the trailer's child.
            GameObject item = Object.Instantiate(itemdatabase.d.graklap, trailer.transform.TransformPoint(0f, 1f, 0f), Quaternion.identity);
            item.transform.SetParent(trailer.transform, true);
            return item;
        }

        /// <summary>Leaves the truck and waits for the monitor's next poll.</summary>
        private static void Leave()
        {
            GameHost.ExitCar();
            EngineHost.RunSeconds(2.5f);
        }

        /// <summary>Opens the settings screen, opens a group and clicks each label in turn.</summary>
        private static void ClickSettings(string group, params string[] labels)
        {
            // TestHost.LoadMod resets the loader and loads a single mod, so index 0 is this mod.
            ModLoader.OpenSettings(ModLoader.LoadedMods[0]);
            EngineHost.Run(2);
            // Labels are found by their text, which shows the setting's state before the click:
            // clicking a label that ends in ': ON' turns that setting off, as the traction and
            // pallet tests rely on.
            EngineHost.Click("▶ " + group);
            foreach (string label in labels)
            {
                // Two frames run before each click and after the last one, so the screen gets
                // frames between clicks and before it closes.
                EngineHost.Run(2);
                EngineHost.Click(label);
            }
            EngineHost.Run(2);
            ModLoader.CloseSettings();
        }

        [Fact]
        public void TractionControlRaisesDrivenGripWithSlipAndResetsWhenSwitchedOff() => Sandbox.Run(() =>
        {
            var world = Drive("SidewaysTractionMultiplier=2");
            carscript truck = world.Truck;
            WheelCollider wheel = truck.WHDriven[0];
            // A body speed of 10 m/s against 600 rpm on every driven wheel under full throttle
            // must raise the forward stiffness into the range 3.05 to 5, while the sideways
            // stiffness equals the multiplier of 2 from the settings.
            truck.RB.velocity = new Vector3(0f, 0f, 10f);
            truck.ithrottle = 1f;
            foreach (WheelCollider w in truck.WHDriven) w.rpm = 600f;
            EngineHost.RunSeconds(1f);
            float slipping = wheel.forwardFriction.stiffness;
            Assert.InRange(slipping, 3.05f, 5f);
            Assert.Equal(2f, wheel.sidewaysFriction.stiffness);

            // A lower rpm means less slip, so the stiffness must fall below the slipping value
            // while staying at least 1.
            foreach (WheelCollider w in truck.WHDriven) w.rpm = 191f;
            EngineHost.RunSeconds(1f);
            Assert.InRange(wheel.forwardFriction.stiffness, 1f, slipping - 0.01f);

            // With traction control turned off, both forward and sideways stiffness must be back
            // at 1 within five frames.
            ClickSettings("TractionControl", "Enable Traction Control: ON");
            EngineHost.Run(5);
            Assert.Equal(1f, wheel.forwardFriction.stiffness);
            Assert.Equal(1f, wheel.sidewaysFriction.stiffness);
        });

        [Fact]
        public void SwayReductionDampsSlideCapsSpeedAndPullsLastTrailerWhileDriving() => Sandbox.Run(() =>
        {
            var world = Drive("ShowSwayReductionDebugLines=true");
            Rigidbody first = world.Trailer1.GetComponent<Rigidbody>();
            Rigidbody last = world.Trailer2.GetComponent<Rigidbody>();
            // A 5 m/s slide on x with 5 m/s along z: one step must shrink the slide without
            // changing z, and the debug line must run from its first point toward smaller x,
            // against the slide.
            first.velocity = new Vector3(5f, 0f, 5f);
            EngineHost.Step();
            Assert.InRange(first.velocity.x, 0.1f, 4.9f);
            Assert.Equal(5f, first.velocity.z, 3);
            LineRenderer line = world.Trailer1.transform.Find("VelocityCorrectionLine").GetComponent<LineRenderer>();
            Assert.True(line.GetPosition(1).x < line.GetPosition(0).x);

            // 60 m/s is over the cap, so one step must bring the speed to exactly 50.
            first.velocity = new Vector3(0f, 0f, 60f);
            EngineHost.Step();
            Assert.Equal(50f, first.velocity.magnitude, 3);

            // The first trailer is stopped, and the last one and the steering truck both get 20
            // m/s. After a second the last trailer must be slower, and the truck faster than 20
            // and turning with positive yaw.
            first.velocity = Vector3.zero;
            last.velocity = new Vector3(0f, 0f, 20f);
            world.Truck.RB.velocity = new Vector3(0f, 0f, 20f);
            world.Truck.steer = 10f;
            EngineHost.RunSeconds(1f);
            Assert.True(last.velocity.z < 20f);
            Assert.True(world.Truck.RB.velocity.z > 20f);
            Assert.True(world.Truck.RB.angularVelocity.y > 0f);

            // The second trailer is unhooked; after a pause the first is the last one and draws its force lines.
            mainscript.M.player.pickedUp = world.Grip2.GetComponent<pickupable>();
            // The second trailer's grip is held for 0.3 seconds before the unhook and dropped for
            // another 0.3 seconds after it.
            EngineHost.RunSeconds(0.3f);
            GameHost.Unhook(world.Trailer2);
            mainscript.M.player.pickedUp = null;
            EngineHost.RunSeconds(0.3f);
            // Two frames at time scale 0 and two more at 1 put a pause between the unhook and the
            // check; then no engine exception may have occurred, and the first trailer must carry
            // the axial force line.
            Time.timeScale = 0f;
            EngineHost.Run(2);
            Time.timeScale = 1f;
            EngineHost.Run(2);
            first.velocity = new Vector3(0f, 0f, 20f);
            EngineHost.RunSeconds(0.5f);
            Assert.Empty(EngineHost.Exceptions);
            Assert.NotNull(world.Trailer1.transform.Find("AxialForceLine"));

            // Started without its Rigidbody while the player sits in the tow car: damps once the body is there.
            Leave();
            // DestroyImmediate removes the Rigidbody at once, so the trailer has none through the
            // entry and three seconds of driving; the body added afterwards must still be damped
            // after one step.
            Object.DestroyImmediate(first);
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            first = world.Trailer1.AddComponent<Rigidbody>();
            EngineHost.Step();
            first.velocity = new Vector3(5f, 0f, 5f);
            EngineHost.Step();
            Assert.InRange(first.velocity.x, 0.1f, 4.9f);
        });

        [Fact]
        public void RollCorrectionTurnsTiltedTruckAndTrailerBackUpright() => Sandbox.Run(() =>
        {
            var world = Drive();
            // A 20-degree roll about z on both bodies: within five frames each must turn back with
            // negative z angular velocity and be pushed along its own negative up axis.
            world.Truck.transform.rotation = Quaternion.Euler(0f, 0f, 20f);
            world.Trailer1.transform.rotation = Quaternion.Euler(0f, 0f, 20f);
            EngineHost.Run(5);
            Rigidbody trailer = world.Trailer1.GetComponent<Rigidbody>();
            Assert.True(world.Truck.RB.angularVelocity.z < 0f);
            Assert.True(Vector3.Dot(world.Truck.RB.velocity, world.Truck.transform.up) < 0f);
            Assert.True(trailer.angularVelocity.z < 0f);
            Assert.True(Vector3.Dot(trailer.velocity, world.Trailer1.transform.up) < 0f);
        });

        [Fact]
        public void VelocityFixRestoresTheVelocityFromBeforeAPause() => Sandbox.Run(() =>
        {
            // Sway reduction is off, so its pull on the truck, seen in the sway test, stays out of
            // these checks.
            var world = Drive("EnableSwayReduction=false");
            world.Truck.RB.velocity = new Vector3(0f, 0f, 15f);
            EngineHost.RunSeconds(1f);
            Time.timeScale = 0f;
            EngineHost.Run(5);
            // The velocity is zeroed while paused; five frames after resuming it must be back at
            // the 15 m/s held before the pause.
            world.Truck.RB.velocity = Vector3.zero;
            Time.timeScale = 1f;
            EngineHost.Run(5);
            Assert.Equal(15f, world.Truck.RB.velocity.z, 3);

            // Stopped and standing still before the pause, it stays stopped after it.
            EngineHost.RunSeconds(0.5f);
            // This time the truck stands still for 1.5 seconds before the pause, and an exact zero
            // must survive the pause.
            world.Truck.RB.velocity = Vector3.zero;
            EngineHost.RunSeconds(1.5f);
            Time.timeScale = 0f;
            EngineHost.Run(5);
            Time.timeScale = 1f;
            EngineHost.Run(5);
            Assert.Equal(Vector3.zero, world.Truck.RB.velocity);
        });

        [Fact]
        public void TrailerFrictionFixStopsAParkedCreepingTrailerOnFoot() => Sandbox.Run(() =>
        {
            // The player never enters the truck, so the trailer stands parked with the player on
            // foot.
            var world = TestHost.StartGame();
            EngineHost.RunSeconds(3f);
            Rigidbody trailer = world.Trailer1.GetComponent<Rigidbody>();
            // 0.01 m/s counts as creeping and must be zeroed in one step; the second friction test
            // shows that 1 m/s is left alone.
            trailer.velocity = new Vector3(0f, 0f, 0.01f);
            EngineHost.Step();
            Assert.Equal(Vector3.zero, trailer.velocity);
        });

        [Fact]
        public void RenderOptimizersHidePalletAndTrailerPartsWhileDriving() => Sandbox.Run(() =>
        {
            // The truck's own lamp must stay lit while the trailer's lamp and the pallet's
            // renderer are hidden; leaving must show both again.
            var world = Drive("HideObjectsWhileDriving=true");
            Renderer pallet = world.Pallet.GetComponent<Renderer>();
            Renderer truckLamp = world.Truck.GetComponentInChildren<rearlights>().FLamp[0];
            Renderer trailerLamp = world.Trailer1.GetComponentInChildren<rearlights>().FLamp[0];
            Assert.False(pallet.enabled);
            Assert.True(truckLamp.enabled);
            Assert.False(trailerLamp.enabled);

            Leave();
            Assert.True(pallet.enabled);
            Assert.True(trailerLamp.enabled);
        });

        [Fact]
        public void ItemOnTrailerOptimizerFreezesCargoWhileDriving() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            GameObject box = LoadOntoTrailer(world.Trailer1);
            GameObject fixedBox = LoadOntoTrailer(world.Trailer1);
            // This second pallet is already kinematic before driving, so leaving must not make it
            // dynamic.
            fixedBox.GetComponent<Rigidbody>().isKinematic = true;
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            Assert.True(box.GetComponent<Rigidbody>().isKinematic);
            Assert.False(box.GetComponent<Collider>().enabled);
            Assert.False(box.GetComponent<MonoBehaviour>().enabled);
            // Only the cargo is frozen; the trailer's own body must stay dynamic.
            Assert.False(world.Trailer1.GetComponent<Rigidbody>().isKinematic);

            Leave();
            Assert.False(box.GetComponent<Rigidbody>().isKinematic);
            Assert.True(box.GetComponent<Collider>().enabled);
            Assert.True(box.GetComponent<MonoBehaviour>().enabled);
            Assert.True(fixedBox.GetComponent<Rigidbody>().isKinematic);

            // Switches turned off while driving: leaving still wakes what they froze.
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            // Both labels read ON, so these clicks turn the rigidbody and script switches off,
            // while the collider switch stays on.
            ClickSettings("Performance Optimizations", "Disable Trailer Item Rigidbodies (Driving): ON", "Disable Trailer Item Scripts (Driving): ON");
            Leave();
            Assert.False(box.GetComponent<Rigidbody>().isKinematic);
            Assert.True(box.GetComponent<MonoBehaviour>().enabled);

            // Colliders switched on while scripts are already off keep the scripts' first state.
            ClickSettings("Performance Optimizations", "Disable Trailer Item Scripts (Driving): OFF", "Disable Trailer Item Colliders (Driving): ON");
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            Assert.False(box.GetComponent<MonoBehaviour>().enabled);
            ClickSettings("Performance Optimizations", "Disable Trailer Item Colliders (Driving): OFF");
            Assert.False(box.GetComponent<Collider>().enabled);
            Leave();
            Assert.True(box.GetComponent<MonoBehaviour>().enabled);
        });

        [Fact]
        public void PalletPhysicsOptimizerFreezesThePalletOnTheTruckWhileDriving() => Sandbox.Run(() =>
        {
            var world = Start();
            // A second pallet is tied to the truck with a ConfigurableJoint and a kinematic body;
            // after leaving it must still be kinematic, while world.Pallet is woken.
            GameObject tied = Object.Instantiate(itemdatabase.d.graklap, new Vector3(0f, 1.5f, -3f), Quaternion.identity);
            tied.transform.SetParent(world.Truck.transform, true);
            tied.AddComponent<ConfigurableJoint>();
            tied.GetComponent<Rigidbody>().isKinematic = true;
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            Assert.True(world.Pallet.GetComponent<Rigidbody>().isKinematic);
            Assert.False(world.Pallet.GetComponent<Collider>().enabled);
            Assert.False(world.Pallet.GetComponent<MonoBehaviour>().enabled);

            Leave();
            Assert.False(world.Pallet.GetComponent<Rigidbody>().isKinematic);
            Assert.True(world.Pallet.GetComponent<Collider>().enabled);
            Assert.True(world.Pallet.GetComponent<MonoBehaviour>().enabled);
            Assert.True(tied.GetComponent<Rigidbody>().isKinematic);

            // Switching rigidbodies off while driving wakes the pallet at once.
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            // Turning the rigidbody switch off mid-drive must make the pallet dynamic before the
            // player leaves.
            ClickSettings("Performance Optimizations", "Disable Car Pallet Rigidbodies (Driving): ON");
            Assert.False(world.Pallet.GetComponent<Rigidbody>().isKinematic);
            Leave();

            // With only the rigidbody switch on, leaving still wakes the pallet.
            ClickSettings("Performance Optimizations", "Disable Car Pallet Rigidbodies (Driving): OFF", "Disable Car Pallet Colliders (Driving): ON", "Disable Car Pallet Scripts (Driving): ON");
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            Assert.True(world.Pallet.GetComponent<Rigidbody>().isKinematic);
            Leave();
            Assert.False(world.Pallet.GetComponent<Rigidbody>().isKinematic);
        });

        [Fact]
        public void WheelManagerJoinsAndSpinsTrailerWheelsCullsFarOnesAndCleansUpOnVanilla() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            wheelgraphicsscript near = world.Trailer1.GetComponentInChildren<wheelgraphicsscript>();
            wheelgraphicsscript far = world.Trailer2.GetComponentInChildren<wheelgraphicsscript>();
            // After game load, T of each trailer wheel carries a ConfigurableJoint whose connected
            // body is the trailer's own Rigidbody.
            Assert.Same(world.Trailer1.GetComponent<Rigidbody>(), near.T.GetComponent<ConfigurableJoint>().connectedBody);
            WheelCollider[] wheels = world.Trailer1.GetComponentsInChildren<WheelCollider>();
            // Two wheels at 80 rpm and the rest at 40 average 60 when the trailer has four wheels.
            // 60 rpm is one turn a second, or 2π rad/s, the spin checked about each T's right
            // axis.
            foreach (WheelCollider w in wheels) w.rpm = 40f;
            wheels[0].rpm = 80f;
            wheels[1].rpm = 80f;
            // The second trailer is moved to z = -100, so its wheel graphics must be culled while
            // the near trailer's are not.
            world.Trailer2.transform.position = new Vector3(0f, 0.5f, -100f);
            EngineHost.RunSeconds(5.5f);
            // Every wheel of the trailer spins at the trailer's average, 60 rpm.
            foreach (WheelCollider w in wheels)
            {
                Transform mesh = w.GetComponent<wheelgraphicsscript>().T;
                Assert.Equal(2f * Mathf.PI, Vector3.Dot(mesh.GetComponent<Rigidbody>().angularVelocity, mesh.right), 3);
            }
            Assert.False(near.GetComponent<WheelGraphicsPatch.WheelData>().isGraphicsCulled);
            Assert.True(far.GetComponent<WheelGraphicsPatch.WheelData>().isGraphicsCulled);

            // A new trailer with a wheel under an inner child: the joint holds it where it sits.
            GameObject t3 = Object.Instantiate(itemdatabase.d.gutanfuto, new Vector3(0f, 0.5f, -27f), Quaternion.identity);
            // An Axle child sits 1 m forward and 0.2 m up in the new trailer, and T moves under it
            // while keeping its world position, so its local position no longer matches its
            // position in the trailer's space.
            Transform axle = new GameObject("Axle").transform;
            axle.SetParent(t3.transform, false);
            axle.localPosition = new Vector3(0f, 0.2f, 1f);
            wheelgraphicsscript inner = t3.GetComponentInChildren<wheelgraphicsscript>();
            inner.T.SetParent(axle, true);
            // The body joined by the new trailer's ConfigurableJoint is picked up for half a
            // second. The joint anchor's z on T must then equal T's z in the trailer's own space,
            // not in the axle's.
            mainscript.M.player.pickedUp = t3.GetComponent<ConfigurableJoint>().connectedBody.GetComponent<pickupable>();
            EngineHost.RunSeconds(0.5f);
            Assert.Equal(t3.transform.InverseTransformPoint(inner.T.position).z, inner.T.GetComponent<ConfigurableJoint>().connectedAnchor.z, 3);

            // T is lifted off its place first, so switching to Vanilla must remove the joint and
            // the body and put each T, the inner one included, back onto the position of W.
            near.T.position += Vector3.up * 0.3f;
            // Clicking the current mode's label and then the other mode's label selects that mode.
            ClickSettings("Performance Optimizations", "Overhauled", "Vanilla");
            Assert.Null(near.T.GetComponent<ConfigurableJoint>());
            Assert.Null(near.T.GetComponent<Rigidbody>());
            Assert.Equal(0f, Vector3.Distance(near.W.transform.position, near.T.position), 3);
            Assert.Equal(0f, Vector3.Distance(inner.W.transform.position, inner.T.position), 3);

            // Switching back to Overhauled must join T to the trailer's Rigidbody again without
            // any engine exception.
            ClickSettings("Performance Optimizations", "Vanilla", "Overhauled");
            Assert.Same(world.Trailer1.GetComponent<Rigidbody>(), near.T.GetComponent<ConfigurableJoint>().connectedBody);
            Assert.Empty(EngineHost.Exceptions);

            // A save loaded again: the world is replaced and one wheel manager joins its wheels.
            foreach (GameObject old in new[] { world.Main.gameObject, world.Player.gameObject, world.Truck.gameObject, world.Trailer1, world.Trailer2, world.Grip1, world.Grip2 })
            {
                Object.Destroy(old);
            }
            // Object.Destroy takes effect at the end of the frame, so one step runs before the new
            // world is loaded.
            EngineHost.Step();
            world = GameHost.LoadWorld();
            ModLoader.GameLoad();
            EngineHost.Run(3);
            // Loading again must leave exactly one WheelManager, and it must join the new
            // trailer's wheels.
            Assert.Single(Object.FindObjectsOfType<WheelManager>());
            near = world.Trailer1.GetComponentInChildren<wheelgraphicsscript>();
            Assert.Same(world.Trailer1.GetComponent<Rigidbody>(), near.T.GetComponent<ConfigurableJoint>().connectedBody);
        });

        [Fact]
        public void TractionControlHoldsTheMidpointBelow20KmhAndFullGripWhenCoasting() => Sandbox.Run(() =>
        {
            var world = Drive();
            carscript truck = world.Truck;
            // 3 m/s is 10.8 km/h, below the 20 km/h in the test's name. With 600 rpm slip the
            // forward stiffness must sit at exactly 3, and it must drop to 1 within three frames
            // once the throttle is released.
            truck.RB.velocity = new Vector3(0f, 0f, 3f);
            truck.ithrottle = 1f;
            foreach (WheelCollider w in truck.WHDriven) w.rpm = 600f;
            EngineHost.RunSeconds(0.5f);
            Assert.Equal(3f, truck.WHDriven[0].forwardFriction.stiffness);

            truck.ithrottle = 0f;
            EngineHost.Run(3);
            Assert.Equal(1f, truck.WHDriven[0].forwardFriction.stiffness);
        });

        [Fact]
        public void SwayReductionLeavesTrailersAloneWhileThePlayerIsOnFoot() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            EngineHost.RunSeconds(3f);
            Rigidbody trailer = world.Trailer1.GetComponent<Rigidbody>();
            // With the player on foot, the same 5 m/s slide that is damped while driving must come
            // through one step unchanged.
            trailer.velocity = new Vector3(5f, 0f, 5f);
            EngineHost.Step();
            Assert.Equal(new Vector3(5f, 0f, 5f), trailer.velocity);
        });

        [Fact]
        public void RollCorrectionSparesALevelOrAirborneTruckButNotAnAirborneTrailer() => Sandbox.Run(() =>
        {
            var world = Drive();
            Rigidbody trailer = world.Trailer1.GetComponent<Rigidbody>();
            // A level truck must get no angular velocity at all.
            EngineHost.Run(5);
            Assert.Equal(Vector3.zero, world.Truck.RB.angularVelocity);

            // Both are lifted and tilted 20 degrees: the airborne truck must be left alone, while
            // the trailer 9 m behind it is still turned back.
            world.Truck.transform.SetPositionAndRotation(new Vector3(0f, 5f, 0f), Quaternion.Euler(0f, 0f, 20f));
            world.Trailer1.transform.SetPositionAndRotation(new Vector3(0f, 5f, -9f), Quaternion.Euler(0f, 0f, 20f));
            EngineHost.Run(5);
            Assert.Equal(Vector3.zero, world.Truck.RB.angularVelocity);
            Assert.True(trailer.angularVelocity.z < 0f);
        });

        [Fact]
        public void TrailerFrictionFixLeavesRollingOrTowedTrailersAlone() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            EngineHost.RunSeconds(3f);
            Rigidbody trailer = world.Trailer1.GetComponent<Rigidbody>();
            // 1 m/s is a rolling trailer and must be kept exactly by one step on foot; 0.01 m/s
            // must also be kept while the player drives, unlike the parked case.
            trailer.velocity = new Vector3(0f, 0f, 1f);
            EngineHost.Step();
            Assert.Equal(1f, trailer.velocity.z);

            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(2.5f);
            trailer.velocity = new Vector3(0f, 0f, 0.01f);
            EngineHost.Step();
            Assert.Equal(0.01f, trailer.velocity.z);

            // A pause keeps a rolling trailer's velocity.
            Leave();
            trailer.velocity = new Vector3(0f, 0f, 1f);
            Time.timeScale = 0f;
            EngineHost.Run(2);
            Assert.Equal(1f, trailer.velocity.z);
        });

        [Fact]
        public void RenderOptimizersShowEverythingWhenHidingIsTurnedOffWhileDriving() => Sandbox.Run(() =>
        {
            var world = Start("HideObjectsWhileDriving=true");
            GameHost.EnterCar(world.Truck);
            EngineHost.RunSeconds(3f);
            Assert.False(world.Pallet.GetComponent<Renderer>().enabled);

            // The label reads ON, so this click turns hiding off mid-drive, and the pallet and the
            // trailer's lamp must show at once without the player leaving.
            ClickSettings("Performance Optimizations", "Hide Objects Pallet/Trailer Item (Driving): ON");
            Assert.True(world.Pallet.GetComponent<Renderer>().enabled);
            Assert.True(world.Trailer1.GetComponentInChildren<rearlights>().FLamp[0].enabled);
        });
    }
}
