/*
 * Plain stand-in for the Unity engine's physics types (Rigidbody, colliders, WheelCollider,
 * joints, Physics), written from the mod's calls. There is no simulation: bodies hold their
 * state, AddForce/AddTorque change velocities as their ForceMode says, and the ground is flat at
 * y = 0 for wheels.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    public enum ConfigurableJointMotion
    {
        Locked,
        Limited,
        Free
    }

    public enum JointProjectionMode
    {
        None,
        PositionAndRotation
    }

    public enum RotationDriveMode
    {
        XYAndZ,
        Slerp
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public float maxAngularVelocity = 7f;
        public float maxDepenetrationVelocity = 10f;
        public float sleepThreshold = 0.005f;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public Vector3 centerOfMass;
        public Vector3 inertiaTensor = Vector3.one;
        private bool sleeping;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            velocity += Change(force, mode, mass);
            sleeping = false;
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            angularVelocity += Change(torque, mode, mass);
            sleeping = false;
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));

        public void MovePosition(Vector3 newPosition) => position = newPosition;

        public void MoveRotation(Quaternion newRotation) => rotation = newRotation;

        public void Sleep()
        {
            sleeping = true;
            velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }

        public void WakeUp() => sleeping = false;

        public bool IsSleeping() => sleeping;

        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;

        public void ResetInertiaTensor() => inertiaTensor = Vector3.one;

        private static Vector3 Change(Vector3 amount, ForceMode mode, float mass)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Acceleration:
                    return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse:
                    return amount / m;
                case ForceMode.VelocityChange:
                    return amount;
                default:
                    return amount * Time.fixedDeltaTime / m;
            }
        }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public float bounciness;
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public PhysicMaterial material;
        public PhysicMaterial sharedMaterial;
        public float contactOffset = 0.01f;
        private bool colliderEnabled = true;

        public bool enabled
        {
            get => colliderEnabled;
            set => colliderEnabled = value;
        }

        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        public Bounds bounds => new Bounds(transform.position, Vector3.one);

        public Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;
    }

    public struct WheelFrictionCurve
    {
        public float extremumSlip;
        public float extremumValue;
        public float asymptoteSlip;
        public float asymptoteValue;
        public float stiffness;
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    public struct WheelHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public Vector3 forwardDir;
        public Vector3 sidewaysDir;
        public float force;
        public float forwardSlip;
        public float sidewaysSlip;
    }

    public class WheelCollider : Collider
    {
        public float radius = 0.5f;
        public float mass = 20f;
        public float suspensionDistance = 0.3f;
        public float forceAppPointDistance;
        public float wheelDampingRate = 0.25f;
        public Vector3 center;
        public JointSpring suspensionSpring = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { extremumSlip = 0.4f, extremumValue = 1f, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { extremumSlip = 0.2f, extremumValue = 1f, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1f };
        public float motorTorque;
        public float brakeTorque;
        public float steerAngle;
        public float rpm;
        /// <summary>Slip the ground reports under the wheel (stand-in state the host sets; no tyre model runs).</summary>
        public float forwardSlip;
        public float sidewaysSlip;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        public bool isGrounded => WorldCenter.y <= radius + 1e-4f;

        public float sprungMass => attachedRigidbody != null ? attachedRigidbody.mass / 4f : 0f;

        public bool GetGroundHit(out WheelHit hit)
        {
            Vector3 c = WorldCenter;
            if (!isGrounded)
            {
                hit = default;
                return false;
            }
            hit = new WheelHit
            {
                point = new Vector3(c.x, 0f, c.z),
                normal = Vector3.up,
                forwardDir = transform.forward,
                sidewaysDir = transform.right,
                force = sprungMass * 9.81f,
                forwardSlip = forwardSlip,
                sidewaysSlip = sidewaysSlip
            };
            return true;
        }

        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            Vector3 c = WorldCenter;
            pos = new Vector3(c.x, Mathf.Max(c.y, radius), c.z);
            quat = transform.rotation;
        }

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
        }
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    public struct SoftJointLimit
    {
        public float limit;
        public float bounciness;
        public float contactDistance;
    }

    public struct SoftJointLimitSpring
    {
        public float spring;
        public float damper;
    }

    public struct JointLimits
    {
        public float min;
        public float max;
        public float bounciness;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public Vector3 axis = Vector3.right;
        public bool autoConfigureConnectedAnchor = true;
        public float breakForce = float.PositiveInfinity;
        public float breakTorque = float.PositiveInfinity;
        public bool enableCollision;
        public bool enablePreprocessing = true;
        public float massScale = 1f;
        public float connectedMassScale = 1f;
        public Vector3 currentForce;
        public Vector3 currentTorque;
    }

    public class FixedJoint : Joint
    {
    }

    public class HingeJoint : Joint
    {
        public bool useLimits;
        public JointLimits limits;
        public bool useSpring;
        public JointSpring spring;
    }

    public class CharacterJoint : Joint
    {
    }

    public class SpringJoint : Joint
    {
        public float spring = 10f;
        public float damper = 0.2f;
        public float minDistance;
        public float maxDistance;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis = Vector3.up;
        public ConfigurableJointMotion xMotion;
        public ConfigurableJointMotion yMotion;
        public ConfigurableJointMotion zMotion;
        public ConfigurableJointMotion angularXMotion;
        public ConfigurableJointMotion angularYMotion;
        public ConfigurableJointMotion angularZMotion;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;
        public SoftJointLimit lowAngularXLimit;
        public SoftJointLimit highAngularXLimit;
        public SoftJointLimit angularYLimit;
        public SoftJointLimit angularZLimit;
        public SoftJointLimitSpring angularXLimitSpring;
        public SoftJointLimitSpring angularYZLimitSpring;
        public JointDrive xDrive;
        public JointDrive yDrive;
        public JointDrive zDrive;
        public JointDrive angularXDrive;
        public JointDrive angularYZDrive;
        public JointDrive slerpDrive;
        public RotationDriveMode rotationDriveMode;
        public Vector3 targetPosition;
        public Vector3 targetVelocity;
        public Quaternion targetRotation = Quaternion.identity;
        public Vector3 targetAngularVelocity;
        public JointProjectionMode projectionMode;
        public float projectionDistance = 0.1f;
        public float projectionAngle = 180f;
        public bool configuredInWorldSpace;
        public bool swapBodies;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Physics.LayerNames[layer] : "";

        public static int NameToLayer(string layerName) => Array.IndexOf(Physics.LayerNames, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        private static readonly bool[,] ignoredLayers = new bool[32, 32];

        /// <summary>The layer names the game defines; unnamed layers are empty.</summary>
        internal static readonly string[] LayerNames = CreateLayerNames();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static bool autoSimulation { get; set; } = true;

        private static string[] CreateLayerNames()
        {
            var names = new string[32];
            for (int i = 0; i < 32; i++)
            {
                names[i] = "";
            }
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        internal static void Reset()
        {
            ignoredPairs.Clear();
            Array.Clear(ignoredLayers, 0, ignoredLayers.Length);
            gravity = new Vector3(0f, -9.81f, 0f);
            defaultSolverIterations = 6;
            defaultSolverVelocityIterations = 1;
        }

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                ignoredPairs.Add(Pair(collider1, collider2));
            }
            else
            {
                ignoredPairs.Remove(Pair(collider1, collider2));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignoredPairs.Contains(Pair(collider1, collider2));

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignoredLayers[layer1, layer2] = ignore;
            ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.y >= 0f || origin.y < 0f)
            {
                return false;
            }
            float distance = origin.y / -direction.normalized.y;
            if (distance > maxDistance)
            {
                return false;
            }
            hitInfo.point = origin + direction.normalized * distance;
            hitInfo.normal = Vector3.up;
            hitInfo.distance = distance;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);
    }
}
