/*
 * Plain stand-in for the game's own start-up and save loading, shared by the example and the
 * tests: it builds the item database with its prefabs (trailers with their body, grip, wheels and
 * rear lights, the tow hook with its pickup and attach parts, a pallet) and loads a small world
 * from them as the game loads a save: the main script, the player, a truck with an engine,
 * driven wheels and its ground effects (talajnezo with its slide sound), and two trailers
 * Instantiated from the prefabs and hooked one behind the other through their grips. Trailers,
 * wheels and the rim carry the game's object names, which the mod's part whitelist lists.
 */
using System.Collections.Generic;
using UnityEngine;

public static class GameHost
{
    /// <summary>The objects of the world LoadWorld builds.</summary>
    public class World
    {
        public mainscript Main;
        public fpscontroller Player;
        public carscript Truck;
        public GameObject Trailer1;
        public GameObject Trailer2;
        public GameObject Grip1;
        public GameObject Grip2;
        public GameObject Pallet;
    }

    private static readonly Material LampOn = new Material(Shader.Find("Standard")) { name = "FLampOn" };
    private static readonly Material LampOff = new Material(Shader.Find("Standard")) { name = "FLampOff" };

    /// <summary>Makes the item database object (itemdatabase.d) and fills its prefab fields.</summary>
    public static itemdatabase CreateDatabase()
    {
        var db = new GameObject("itemdatabase").AddComponent<itemdatabase>();
        db.gbus02Utanfuto = TrailerPrefab("Bus02Utanfuto");
        db.gbus02UtanfutoFull = TrailerPrefab("Bus02Utanfuto");
        db.gutanfuto = TrailerPrefab("UtanFuto");
        db.gutanfutofull = TrailerPrefab("UtanFuto");
        db.gtowinghook = EngineHost.MakePrefab(new GameObject("TowingHook"));
        db.gtowinghook.AddComponent<pickupable>();
        db.gtowinghook.AddComponent<attachablescript>();
        db.graklap = EngineHost.MakePrefab(new GameObject("Raklap"));
        db.graklap.AddComponent<BoxCollider>();
        db.graklap.AddComponent<Rigidbody>().mass = 25f;
        db.graklap.AddComponent<MeshRenderer>();
        db.gfelni = EngineHost.MakePrefab(new GameObject("TireFelni"));
        db.ggumi = EngineHost.MakePrefab(new GameObject("Gumi"));
        itemdatabase.d = db;
        return db;
    }

    /// <summary>A trailer: body, grip at the front, four wheels, rear lights and a mount point.</summary>
    private static GameObject TrailerPrefab(string name)
    {
        GameObject trailer = EngineHost.MakePrefab(new GameObject(name));
        trailer.AddComponent<utanfutoscript>();
        trailer.AddComponent<tosaveitemscript>();
        trailer.AddComponent<BoxCollider>().size = new Vector3(2.5f, 1.5f, 7f);
        trailer.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard")) { name = "TrailerPaint" };
        trailer.AddComponent<Rigidbody>().mass = 2000f;
        ConfigurableJoint joint = trailer.AddComponent<ConfigurableJoint>();

        GameObject grip = Child(trailer, "UtanFutoGrip", new Vector3(0f, 0.5f, 4.5f));
        grip.AddComponent<SphereCollider>();
        Rigidbody gripBody = grip.AddComponent<Rigidbody>();
        gripBody.mass = 20f;
        grip.AddComponent<ConfigurableJoint>();
        grip.AddComponent<pickupable>();
        grip.AddComponent<attachablescript>();
        joint.connectedBody = gripBody;

        Wheel(trailer, null, "FL", new Vector3(-1f, 0f, -0.8f));
        Wheel(trailer, null, "FR", new Vector3(1f, 0f, -0.8f));
        Wheel(trailer, null, "RL", new Vector3(-1f, 0f, -2f));
        Wheel(trailer, null, "RR", new Vector3(1f, 0f, -2f));
        Lights(trailer);
        Child(trailer, "mountStuff", new Vector3(0f, 1f, 0f)).AddComponent<mountStuff>();
        return trailer;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    /// <summary>
    /// A wheel at a corner (FL, FR, RL, RR) named as the game's trailer wheels are: the collider
    /// on "FL (1)" and the mesh "TFLROT (1)", both children of the body at the wheel's place.
    /// </summary>
    private static WheelCollider Wheel(GameObject body, carscript car, string corner, Vector3 localPosition)
    {
        GameObject wheel = Child(body, corner + " (1)", localPosition);
        WheelCollider collider = wheel.AddComponent<WheelCollider>();
        collider.radius = 0.5f;
        GameObject mesh = Child(body, "T" + corner + "ROT (1)", localPosition);
        mesh.AddComponent<MeshRenderer>();
        wheelgraphicsscript graphics = wheel.AddComponent<wheelgraphicsscript>();
        graphics.W = collider;
        graphics.T = mesh.transform;
        graphics.car = car;
        return collider;
    }

    /// <summary>The rear lights on the body's root, where the mod reads them, with two lamps.</summary>
    private static void Lights(GameObject body)
    {
        rearlights rear = body.AddComponent<rearlights>();
        rear.FLampOn = LampOn;
        rear.FLampOff = LampOff;
        var lamps = new List<Renderer>();
        foreach (float x in new[] { -1f, 1f })
        {
            Renderer lamp = Child(body, x < 0f ? "FLamp (1)" : "FLamp (2)", new Vector3(x, 0.8f, -3.5f)).AddComponent<MeshRenderer>();
            lamp.material = LampOff;
            lamps.Add(lamp);
        }
        rear.FLamp = lamps.ToArray();
    }

    /// <summary>
    /// Loads the world: the main script and the player, a truck at the origin facing +z with a
    /// pallet on its bed, and two trailers from the gutanfuto prefab, the first hooked to the
    /// truck and the second to the first.
    /// </summary>
    public static World LoadWorld()
    {
        var world = new World();
        world.Main = new GameObject("mainscript").AddComponent<mainscript>();
        mainscript.M = world.Main;
        world.Player = new GameObject("Player").AddComponent<fpscontroller>();
        world.Player.M = world.Main;
        world.Main.player = world.Player;

        GameObject truck = new GameObject("Truck");
        truck.transform.position = new Vector3(0f, 0.5f, 0f);
        truck.AddComponent<BoxCollider>().size = new Vector3(2.5f, 3f, 8f);
        Rigidbody truckBody = truck.AddComponent<Rigidbody>();
        truckBody.mass = 8000f;
        truck.SetActive(false);
        carscript car = truck.AddComponent<carscript>();
        car.RB = truckBody;
        car.Engine = Child(truck, "Engine", new Vector3(0f, 1f, 3f)).AddComponent<enginescript>();
        car.WHBrakeOnly.Add(Wheel(truck, car, "FL", new Vector3(-1f, 0f, 3f)));
        car.WHBrakeOnly.Add(Wheel(truck, car, "FR", new Vector3(1f, 0f, 3f)));
        car.WHDriven.Add(Wheel(truck, car, "RL", new Vector3(-1f, 0f, -2.5f)));
        car.WHDriven.Add(Wheel(truck, car, "RR", new Vector3(1f, 0f, -2.5f)));
        Lights(truck);
        talajnezo ground = Child(truck, "dust", Vector3.zero).AddComponent<talajnezo>();
        ground.SlideSource = Child(ground.gameObject, "slideSource", Vector3.zero).AddComponent<AudioSource>();
        truck.SetActive(true);
        world.Truck = car;

        world.Pallet = Object.Instantiate(itemdatabase.d.graklap, new Vector3(0f, 1.5f, -2f), Quaternion.identity);
        world.Pallet.transform.SetParent(truck.transform, true);

        world.Trailer1 = Object.Instantiate(itemdatabase.d.gutanfuto, new Vector3(0f, 0.5f, -9f), Quaternion.identity);
        world.Trailer2 = Object.Instantiate(itemdatabase.d.gutanfuto, new Vector3(0f, 0.5f, -18f), Quaternion.identity);
        world.Grip1 = Hook(world.Trailer1, truckBody);
        world.Grip2 = Hook(world.Trailer2, world.Trailer1.GetComponent<Rigidbody>());
        return world;
    }

    /// <summary>Hooks a trailer's grip to the body in front; returns the grip.</summary>
    public static GameObject Hook(GameObject trailer, Rigidbody front)
    {
        GameObject grip = trailer.GetComponent<ConfigurableJoint>().connectedBody.gameObject;
        grip.GetComponent<ConfigurableJoint>().connectedBody = front;
        return grip;
    }

    /// <summary>Unhooks a trailer's grip from whatever it hangs on.</summary>
    public static void Unhook(GameObject trailer) =>
        trailer.GetComponent<ConfigurableJoint>().connectedBody.GetComponent<ConfigurableJoint>().connectedBody = null;

    /// <summary>The player sits down in the car, as the game sets it when a seat is taken.</summary>
    public static void EnterCar(carscript car)
    {
        mainscript.M.player.Car = car;
        car.isPlayerDriving = true;
        car.driving = true;
    }

    /// <summary>The player gets out of whatever car they sit in.</summary>
    public static void ExitCar()
    {
        carscript car = mainscript.M.player.Car;
        if (car != null)
        {
            car.isPlayerDriving = false;
            car.driving = false;
        }
        mainscript.M.player.Car = null;
    }
}
