/*
 * Jobs 11-20: what the mod builds on a game load (trailer chains, the car and pause monitors, the
 * scripts it places), grip pickups, trailer brakes, the load fixer, the debug physics locker, the
 * overhauled tow hook and the trailer collision manager, on the world the game host loads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralMonitors;
using LongHaulOverhaul.GripPickup;
using LongHaulOverhaul.VehicleScripts;
using TLDLoader;
using UnityEngine;
using Xunit;
using Store = LongHaulOverhaul.Utility.TrailerListDataStore;

namespace LongHaulOverhaul.Tests
{
    /// <summary>
    /// Most tests start from TestHost.StartGame, whose world has the truck towing Trailer1 and
    /// Trailer1 towing Trailer2. They size their waits against the car monitor's 2 s poll and the
    /// grip monitor's 0.3 s poll.
    /// </summary>
    public class GameLoadTests
    {
        /// <summary>
        /// The store keys cars and trailers by GameObject instance ID, so a component such as the
        /// truck's carscript is mapped to its GameObject first; its own ID would match no key.
        /// </summary>
        private static int Id(Component c) => c.gameObject.GetInstanceID();

        private static int Id(GameObject go) => go.GetInstanceID();

        /// <summary>Seats the player in the truck and waits past the car monitor's 2 s poll.</summary>
        private static void Drive(GameHost.World world)
        {
            GameHost.EnterCar(world.Truck);
            // 2.1 s rather than 2 s, so at least one 2 s poll falls inside the wait whatever the
            // poll's phase.
            EngineHost.RunSeconds(2.1f);
        }

        private static void Leave()
        {
            // The same 2.1 s margin makes sure a poll has seen the exit before the caller asserts.
            GameHost.ExitCar();
            EngineHost.RunSeconds(2.1f);
        }

        /// <summary>Picks the grip up, waits a grip poll, then drops it and waits another.</summary>
        private static void PickUp(GameObject grip, bool drop = true)
        {
            mainscript.M.player.pickedUp = grip.GetComponent<pickupable>();
            EngineHost.RunSeconds(0.3f);
            // Passing drop: false leaves the grip held, so a test can change hitches between
            // pickup and drop, the point where the chain is rebuilt.
            if (drop)
            {
                Drop();
            }
        }

        private static void Drop()
        {
            mainscript.M.player.pickedUp = null;
            EngineHost.RunSeconds(0.3f);
        }

        /// <summary>
        /// Reduces all wheel colliders on the trailer and its children to their largest brake
        /// torque, the one number the brake tests compare.
        /// </summary>
        private static float Torque(GameObject trailer) => trailer.GetComponentsInChildren<WheelCollider>().Max(w => w.brakeTorque);

        /// <summary>
        /// Reads the first rear lamp's material name, which the tests expect to be FLampOn while
        /// the trailer brakes and FLampOff after.
        /// </summary>
        private static string Lamp(GameObject trailer) => trailer.GetComponent<rearlights>().FLamp[0].material.name;

        /// <summary>
        /// Keeps only components whose type namespace starts with LongHaulOverhaul, so the game's
        /// own scripts are left out; the == true turns a null namespace into false. The array keeps
        /// component order, which Assert.Equal on arrays also checks.
        /// </summary>
        private static string[] Scripts(GameObject go) => go.GetComponents<MonoBehaviour>()
            .Where(c => c.GetType().Namespace?.StartsWith("LongHaulOverhaul") == true).Select(c => c.GetType().Name).ToArray();

        [Fact]
        public void LoadBuildsTrailerChainsAndBrakeDistribution() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            int truck = Id(world.Truck), t1 = Id(world.Trailer1), t2 = Id(world.Trailer2);

            // Both sides are sorted, so the check ignores the dictionary's enumeration order.
            Assert.Equal(new[] { t1, t2 }.OrderBy(k => k), Store.GlobalTrailerList.Keys.OrderBy(k => k));
            Assert.Same(world.Grip1, Store.GlobalTrailerList[t1].Item3);
            Assert.Equal(Id(world.Grip1), Store.GlobalTrailerList[t1].Item2);
            Assert.Equal(truck, Store.ConnectionData[t1]);
            Assert.Equal(t1, Store.ConnectionData[t2]);
            // The grip is stored relative to its trailer, here at (0, 0.5, 4.5) in Trailer2's
            // local space, paired with the grip's ID.
            Assert.Equal((Id(world.Grip2), new Vector3(0f, 0.5f, 4.5f)), Store.GripRelativePositions[t2]);
            // One chain for the one tow car, listing the car and then each trailer in towing
            // order.
            var chain = Assert.Single(Store.OrderedTrailerList);
            Assert.Same(world.Truck, chain.Value.Item1);
            Assert.Equal(new[] { truck, t1, t2 }, chain.Value.Item2);
            // Shares rise along the chain as index over last index: with three members that is
            // 0/2, 1/2 and 2/2, so the tow car takes none and the last trailer the full share.
            Assert.Equal(new[] { 0f, 0.5f, 1f }, new[] { truck, t1, t2 }.Select(id => Store.BrakeForceDistribution[id]));
        });

        [Fact]
        public void TrailerOnABodyWithoutCarscriptGetsNoChain() => Sandbox.Run(() =>
        {
            // The load is stepped by hand so the hitches can be changed after LoadWorld and before
            // GameLoad, which builds the chains from them.
            TestHost.StartMenu();
            GameHost.CreateDatabase();
            ModLoader.DatabaseLoaded();
            var world = GameHost.LoadWorld();
            // Trailer1 now hangs on a bare Rigidbody with no carscript and Trailer2 on nothing, so
            // no chain has a tow car to start from.
            GameHost.Hook(world.Trailer1, new GameObject("Wagon").AddComponent<Rigidbody>());
            GameHost.Unhook(world.Trailer2);
            ModLoader.GameLoad();
            EngineHost.Run(3);

            // Both trailers are still recorded with what they hang on, but nothing further is
            // built: no chain, no brake shares and no TrailerBrakes.
            Assert.Equal(2, Store.ConnectionData.Count);
            Assert.Null(Store.ConnectionData[Id(world.Trailer2)]);
            Assert.Empty(Store.OrderedTrailerList);
            Assert.Empty(Store.BrakeForceDistribution);
            Assert.Null(world.Trailer1.GetComponent<TrailerBrakes>());
        });

        [Fact]
        public void CarMonitorRaisesEnterAndExitOnItsTwoSecondPoll() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            var events = new List<string>();
            PlayerCarMonitor.OnPlayerEnteredCar += car => events.Add("enter " + car.name);
            PlayerCarMonitor.OnPlayerExitedCar += () => events.Add("exit");

            GameHost.EnterCar(world.Truck);
            // Ten frames stay short of the 2 s poll, so sitting in the truck raises nothing yet;
            // the two seconds that follow cross a poll and raise a single enter.
            EngineHost.Run(10);
            Assert.Empty(events);
            EngineHost.RunSeconds(2f);
            Assert.Equal(new[] { "enter Truck" }, events);
            Assert.Same(world.Truck, PlayerCarMonitor.CurrentPlayerCar);

            Leave();
            Assert.Equal(new[] { "enter Truck", "exit" }, events);
            // With no car, the monitor's ID reads -1 rather than zero.
            Assert.Equal(-1, PlayerCarMonitor.CurrentPlayerCarID);
        });

        [Fact]
        public void EnteringTowCarPlacesScriptsAndLeavingRemovesThem() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            // The scripts a towed trailer gets while its tow car is driven, in the order they end
            // up on the object.
            string[] trailerScripts = { "TrailerBrakes", "RollCorrection", "TrailerRenderOptimizer", "SwayReduction", "ItemOnTrailerOptimizer", "VelocityFix", "TrailerFrictionFix" };
            Assert.Empty(Scripts(world.Truck.gameObject));

            Drive(world);
            Assert.Equal(new[] { "TractionControl", "CarRenderOptimizer", "RollCorrection", "PalletPhysicsOptimizer", "VelocityFix" }, Scripts(world.Truck.gameObject));
            // TrailerLoadFixer and DebugPhysicsLocker are left out of the comparison because they
            // are not among the scripts that entering the car places.
            Assert.Equal(trailerScripts, Scripts(world.Trailer2).Except(new[] { "TrailerLoadFixer", "DebugPhysicsLocker" }));

            Leave();
            Assert.Empty(Scripts(world.Truck.gameObject));
            // Leaving strips driving-only scripts such as SwayReduction, but TrailerBrakes stays,
            // and the brake test below shows the handbrake still reaching trailers with no driver.
            Assert.DoesNotContain("SwayReduction", Scripts(world.Trailer1));
            Assert.Contains("TrailerBrakes", Scripts(world.Trailer1));

            // The settings are changed in memory without saving. The next entry then leaves
            // RollCorrection and VelocityFix off the truck, while the trailer still gets
            // SwayReduction.
            ConfigManager.Settings.EnableVelocityFix = false;
            ConfigManager.Settings.EnableRollControlOnTowCar = false;
            Drive(world);
            Assert.Equal(new[] { "TractionControl", "CarRenderOptimizer", "PalletPhysicsOptimizer" }, Scripts(world.Truck.gameObject));
            Assert.Contains("SwayReduction", Scripts(world.Trailer1));
        });

        [Fact]
        public void DroppingAnUnhookedGripRechainsAndStripsTheTrailer() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            int truck = Id(world.Truck), t1 = Id(world.Trailer1);
            // The grip stays held while Trailer2 is unhooked, so the rebuild happens on the drop.
            PickUp(world.Grip2, drop: false);
            GameHost.Unhook(world.Trailer2);
            Drop();

            // With Trailer2 gone the chain is truck then Trailer1, so Trailer1 becomes the last
            // member and its share rises from 0.5 to 1.
            Assert.Equal(new[] { truck, t1 }, Store.OrderedTrailerList[truck].Item2);
            Assert.Equal(1f, Store.BrakeForceDistribution[t1]);
            Assert.False(Store.BrakeForceDistribution.ContainsKey(Id(world.Trailer2)));
            Assert.Null(world.Trailer2.GetComponent<TrailerBrakes>());
            Assert.Null(world.Trailer2.GetComponent<TrailerFrictionFix>());

            // A full handbrake then gives Trailer1 3000 × 1, as Trailer2 got when it was last in
            // the chain.
            world.Truck.ihandbrake = 1f;
            EngineHost.Run(10);
            Assert.Equal(3000f, Torque(world.Trailer1));
        });

        [Fact]
        public void GripOfANewTrailerRegistersItAndJoinsTheChainOnDrop() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            var added = new List<GameObject>();
            GripPickupMonitorManager.OnNewTrailerAdded += added.Add;
            // A fresh trailer is spawned from the database prefab, and the body its
            // ConfigurableJoint connects to is taken as its grip. Two frames let spawn-time setup
            // run.
            GameObject t3 = Object.Instantiate(itemdatabase.d.gutanfuto, new Vector3(0f, 0.5f, -27f), Quaternion.identity);
            GameObject grip3 = t3.GetComponent<ConfigurableJoint>().connectedBody.gameObject;
            EngineHost.Run(2);

            PickUp(grip3, drop: false);
            // The new trailer is registered on the pickup itself, before any drop: the event fired
            // once, and the grip's ID and relative position are already stored.
            Assert.Equal(new[] { t3 }, added);
            Assert.Equal(Id(grip3), Store.GlobalTrailerList[Id(t3)].Item2);
            Assert.True(Store.GripRelativePositions.ContainsKey(Id(t3)));

            GameHost.Hook(t3, world.Trailer2.GetComponent<Rigidbody>());
            Drop();
            int truck = Id(world.Truck);
            // Hooking t3 to Trailer2 before the drop makes the chain four long, with shares 0,
            // 1/3, 2/3 and 1. Trailer2 at 2/3 then gets 3000 × 2/3 = 2000 of handbrake torque.
            Assert.Equal(new[] { truck, Id(world.Trailer1), Id(world.Trailer2), Id(t3) }, Store.OrderedTrailerList[truck].Item2);
            Assert.Equal(2f / 3f, Store.BrakeForceDistribution[Id(world.Trailer2)], 4);
            Assert.NotNull(t3.GetComponent<TrailerBrakes>());

            world.Truck.ihandbrake = 1f;
            EngineHost.Run(10);
            Assert.Equal(2000f, Torque(world.Trailer2), 1);
        });

        [Fact]
        public void TrailerBrakeKeyBrakesTrailersByDistribution() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            Drive(world);
            // With the driver holding the key, ten frames give 300 × 10 × share: 1500 on Trailer1
            // at share 0.5 and 3000 on Trailer2 at share 1, which also lights its lamp.
            EngineHost.HoldKey(ConfigManager.Settings.TrailerBrakeKey);
            EngineHost.Run(10);
            Assert.Equal(300f * 10f * 0.5f, Torque(world.Trailer1));
            Assert.Equal(300f * 10f, Torque(world.Trailer2));
            Assert.Equal("FLampOn", Lamp(world.Trailer2));

            // Releasing the key brings the torque back to zero within ten frames and turns the
            // lamp off.
            EngineHost.ReleaseKey(ConfigManager.Settings.TrailerBrakeKey);
            EngineHost.Run(10);
            Assert.Equal(0f, Torque(world.Trailer2));
            Assert.Equal("FLampOff", Lamp(world.Trailer2));
        });

        [Fact]
        public void TrailerBrakesFollowTheTowCarsBrakeAndHandbrakeButTheKeyOnlyItsDriver() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            // With no driver, holding the key past a second brakes nothing, yet the truck's
            // handbrake still reaches Trailer2 at full torque.
            EngineHost.HoldKey(ConfigManager.Settings.TrailerBrakeKey);
            EngineHost.RunSeconds(1.1f);
            Assert.Equal(0f, Torque(world.Trailer2));

            world.Truck.ihandbrake = 1f;
            EngineHost.Run(10);
            Assert.Equal(3000f, Torque(world.Trailer2));
            world.Truck.ihandbrake = 0f;
            EngineHost.ReleaseKey(ConfigManager.Settings.TrailerBrakeKey);

            // While the player drives, the truck's own brake at 10 m/s is passed on: BrakeForce
            // 100 × 10 × share 1 gives 1000 on Trailer2.
            Drive(world);
            world.Truck.RB.velocity = new Vector3(0f, 0f, 10f);
            world.Truck.ibrake = 1f;
            ConfigManager.Settings.BrakeForce = 100f;
            EngineHost.Run(10);
            Assert.Equal(1000f, Torque(world.Trailer2));
            Assert.Equal("FLampOn", Lamp(world.Trailer2));
        });

        [Fact]
        public void PauseRaisesEventsAndUnpauseResetsGrips() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            // Turned on so that unpausing moves the grips back.
            ConfigManager.Settings.ResetTrailerGripsOnUnpause = true;
            var events = new List<string>();
            PauseMonitor.Instance.OnPause += () => events.Add("pause");
            PauseMonitor.Instance.OnUnpause += () => events.Add("unpause");

            // A time scale of zero counts as a pause, and two frames are enough for the event to
            // fire.
            Time.timeScale = 0f;
            EngineHost.Run(2);
            Assert.Equal(new[] { "pause" }, events);
            // The grip is knocked away and the joint anchor zeroed while paused, so the unpause
            // must restore both from the stored (0, 0.5, 4.5).
            world.Grip1.transform.position += new Vector3(0.4f, 0.3f, -0.6f);
            world.Trailer1.GetComponent<ConfigurableJoint>().anchor = Vector3.zero;

            Time.timeScale = 1f;
            EngineHost.Run(3);
            Assert.Equal(new[] { "pause", "unpause" }, events);
            // Grip1 must sit within 0.1 mm of Trailer1's local point (0, 0.5, 4.5) taken to world
            // space.
            Assert.True(Vector3.Distance(world.Trailer1.transform.TransformPoint(new Vector3(0f, 0.5f, 4.5f)), world.Grip1.transform.position) < 1e-4f);
            Assert.Equal(new Vector3(0f, 0.5f, 4.5f), world.Trailer1.GetComponent<ConfigurableJoint>().anchor);
        });

        [Fact]
        public void SpawnedTrailerIsFrozenForItsSettleStepsThenReleased() => Sandbox.Run(() =>
        {
            TestHost.StartGame();
            var stabilized = new List<GameObject>();
            TrailerLoadFixer.OnTrailerLoadStabilized += stabilized.Add;
            GameObject trailer = Object.Instantiate(itemdatabase.d.gutanfuto, new Vector3(10f, 0.5f, 0f), Quaternion.identity);
            Rigidbody body = trailer.GetComponent<Rigidbody>();
            body.velocity = new Vector3(0f, -3f, 0f);

            // The 3 m/s downward velocity given above must read zero after five frames, so the
            // fixer clears motion rather than only freezing the body.
            EngineHost.Run(5);
            Assert.False(body.useGravity);
            Assert.Equal(RigidbodyConstraints.FreezeAll, body.constraints);
            Assert.Equal(Vector3.zero, body.velocity);
            Assert.Empty(stabilized);

            // After 130 more frames the settle period is over: gravity and freedom are back, the
            // event has named this trailer, and the fixer has disabled itself.
            EngineHost.Run(130);
            Assert.True(body.useGravity);
            Assert.Equal(RigidbodyConstraints.None, body.constraints);
            Assert.Contains(trailer, stabilized);
            Assert.False(trailer.GetComponent<TrailerLoadFixer>().enabled);
            Assert.True(TrailerLoadFixer.AreAllTrailersStabilized(new List<GameObject> { trailer }));
        });

        [Fact]
        public void DebugPhysicsFreezeLocksSpawnedItemsOnlyWhenOn() => Sandbox.Run(() =>
        {
            TestHost.StartGame();
            // The setting is turned on only after the first item is spawned, so only items spawned
            // later are locked and the earlier one stays dynamic.
            Rigidbody loose = Object.Instantiate(itemdatabase.d.graklap, new Vector3(5f, 1f, 0f), Quaternion.identity).GetComponent<Rigidbody>();
            ConfigManager.Settings.EnableDebugPhysicsFreeze = true;
            Rigidbody frozen = Object.Instantiate(itemdatabase.d.graklap, new Vector3(6f, 1f, 0f), Quaternion.identity).GetComponent<Rigidbody>();

            Assert.False(loose.isKinematic);
            Assert.True(frozen.isKinematic);
            Assert.Equal(RigidbodyConstraints.FreezeAll, frozen.constraints);
        });

        [Fact]
        public void OverhauledTowHookHoldsTheRearVehicleBehindTheFront() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            // Two frames let the spawned hook add its collider and rigidbody and make a grip named
            // TowHookGrip; Single requires it to be the only one.
            GameObject hook = Object.Instantiate(itemdatabase.d.gtowinghook, new Vector3(0f, 0.5f, -4f), Quaternion.identity);
            EngineHost.Run(2);
            Assert.NotNull(hook.GetComponent<Collider>());
            Assert.NotNull(hook.GetComponent<Rigidbody>());
            GameObject grip = Object.FindObjectsOfType<pickupable>().Select(p => p.gameObject).Single(g => g.name == "TowHookGrip");
            Assert.True(grip.GetComponent<pickupable>().enabled);

            Rigidbody rear = world.Trailer2.GetComponent<Rigidbody>();
            // The hook's front attach point follows the truck and the grip's rear point follows
            // Trailer2, so the hook ties the two together.
            hook.GetComponent<attachablescript>().target = new GameObject("FrontPoint").AddComponent<attachpointscript>();
            hook.GetComponent<attachablescript>().target.target = world.Truck.transform;
            grip.GetComponent<attachablescript>().target = new GameObject("RearPoint").AddComponent<attachpointscript>();
            grip.GetComponent<attachablescript>().target.target = world.Trailer2.transform;
            // The rear body starts at 6 m/s against the front's 2 m/s and turned 40 degrees. After
            // one frame its speed must be within 1% of 2 m/s and its heading moved by more than a
            // degree.
            world.Truck.RB.velocity = new Vector3(0f, 0f, 2f);
            rear.velocity = new Vector3(0f, 0f, 6f);
            rear.rotation = Quaternion.Euler(0f, 40f, 0f);
            EngineHost.Run(1);

            Assert.True(rear.velocity.magnitude <= 2f * 1.01f);
            Assert.True(Quaternion.Angle(rear.rotation, Quaternion.Euler(0f, 40f, 0f)) > 1f);

            // A grip prefab whose root has its own Rigidbody still gives a set-up grip.
            typeof(OverhauledTowHook).GetField("hookEndPrefab", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(itemdatabase.d.gtowinghook.GetComponent<OverhauledTowHook>(), itemdatabase.d.graklap);
            // The private field was changed on the database's hook prefab itself, so hooks spawned
            // from now on in this test use graklap as their grip. The clone keeps the prefab name
            // plus (Clone) and must come out with mass 10.
            Object.Instantiate(itemdatabase.d.gtowinghook, new Vector3(5f, 0.5f, -4f), Quaternion.identity);
            EngineHost.Run(2);
            GameObject prefabGrip = Object.FindObjectsOfType<pickupable>().Select(p => p.gameObject).Single(g => g.name == "Raklap(Clone)");
            Assert.Equal(10f, prefabGrip.GetComponent<Rigidbody>().mass);
            Assert.True(prefabGrip.GetComponent<pickupable>().enabled);
        });

        [Fact]
        public void DisablingTrailerCollisionsGhostsTowedTrailersWhileDriving() => Sandbox.Run(() =>
        {
            var world = TestHost.StartGame();
            // The settings screen is driven by clicks on button labels that carry the current
            // state, so clicking the OFF label turns the option on.
            Mod mod = ModLoader.LoadedMods.Single();
            ModLoader.OpenSettings(mod);
            EngineHost.Run(1);
            EngineHost.Click("▶ Performance Optimizations");
            EngineHost.Run(1);
            EngineHost.Click("Disable Trailer Collisions (Driving): OFF");
            EngineHost.Run(1);
            Assert.True(ConfigManager.Settings.DisableTrailerCollisions);
            // The mount is found with inactive children included. Shelf is an inactive child
            // holding another mountStuff.
            GameObject mount = world.Trailer1.GetComponentInChildren<mountStuff>(true).gameObject;
            Renderer body = world.Trailer1.GetComponent<Renderer>();
            GameObject shelf = new GameObject("Shelf");
            shelf.transform.SetParent(world.Trailer1.transform, false);
            shelf.SetActive(false);
            GameObject stowed = new GameObject("Stowed");
            stowed.transform.SetParent(shelf.transform, false);
            stowed.AddComponent<mountStuff>();

            Drive(world);
            // Ghosting moves the trailer to an unnamed layer from 8 up that ignores collisions
            // with itself. It keeps the grip on layer 0, hides the mount and tints the body (1,
            // 0.6, 0.6).
            int layer = world.Trailer1.layer;
            Assert.True(layer >= 8 && LayerMask.LayerToName(layer) == "");
            Assert.True(Physics.GetIgnoreLayerCollision(layer, layer));
            Assert.Equal(0, world.Grip1.layer);
            Assert.False(mount.activeSelf);
            Assert.Equal(new Color(1f, 0.6f, 0.6f), body.material.color);

            Leave();
            Assert.Equal(0, world.Trailer1.layer);
            Assert.True(mount.activeSelf);
            Assert.Equal(Color.white, body.material.color);
            // Once the shelf is turned on, Stowed must be active, so leaving has left its own
            // active flag true.
            shelf.SetActive(true);
            Assert.True(stowed.activeInHierarchy);

            Drive(world);
            // The next entry reuses the same layer, here checked on Trailer2, and turning the
            // option off mid-drive restores the trailers at once.
            Assert.Equal(layer, world.Trailer2.layer);
            EngineHost.Click("Disable Trailer Collisions (Driving): ON");
            EngineHost.Run(1);
            Assert.Equal(0, world.Trailer2.layer);
            Assert.True(mount.activeSelf);

            // After Cleanup and Initialize, an entry during the new setup delay is ghosted once
            // setup is done, and leaving restores the trailers.
            GameHost.ExitCar();
            // Waits frame by frame until the car monitor's poll notices the exit, so the option is
            // switched with no car driven.
            while (PlayerCarMonitor.CurrentPlayerCar != null)
            {
                EngineHost.Run(1);
            }
            EngineHost.Click("Disable Trailer Collisions (Driving): OFF");
            // The option is turned on with no driver, then the manager is torn down and set up
            // again, which starts the setup delay the entry below falls into.
            EngineHost.RunSeconds(1.5f);
            TrailerCollisionManager.Cleanup();
            TrailerCollisionManager.Initialize();
            GameHost.EnterCar(world.Truck);
            // The monitor already reports the truck after 0.6 s, but the trailer is checked only a
            // second later, once setup has ended and ghosting has caught up with the entry.
            EngineHost.RunSeconds(0.6f);
            Assert.Same(world.Truck, PlayerCarMonitor.CurrentPlayerCar);
            EngineHost.RunSeconds(1f);
            Assert.Equal(layer, world.Trailer1.layer);
            Leave();
            Assert.Equal(0, world.Trailer1.layer);
            Assert.Equal(Color.white, body.material.color);
        });

        [Fact]
        public void EnteringBeforeTheCollisionSetupIsDoneGhostsOnceItIs() => Sandbox.Run(() =>
        {
            TestHost.StartMenu();
            ConfigManager.Settings.DisableTrailerCollisions = true;
            GameHost.CreateDatabase();
            ModLoader.DatabaseLoaded();
            EngineHost.Run(2);
            var world = GameHost.LoadWorld();
            // Slow frames at load: the setup's 50 frames outlast the car monitor's first poll.
            EngineHost.FrameTime = 0.1f;
            ModLoader.GameLoad();
            GameHost.EnterCar(world.Truck);
            // 2.5 s at 0.1 s a frame is 25 frames: past the monitor's first poll but short of the
            // 50-frame setup, so the trailer is still on layer 0.
            EngineHost.RunSeconds(2.5f);
            Assert.Same(world.Truck, PlayerCarMonitor.CurrentPlayerCar);
            Assert.Equal(0, world.Trailer1.layer);
            // Three more seconds make 55 frames, past the setup, which then ghosts the trailer the
            // player is already towing.
            EngineHost.RunSeconds(3f);
            Assert.True(world.Trailer1.layer >= 8);
        });
    }
}
