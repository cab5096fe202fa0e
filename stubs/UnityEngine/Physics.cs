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
    /// <summary>
    /// Imitates Unity's physics API with no simulation. Rigidbody turns AddForce and AddTorque into
    /// immediate velocity changes chosen by ForceMode. WheelCollider treats the plane y = 0 as the
    /// only ground. Physics only records ignored collider pairs, which are keyed by ordered
    /// instance IDs, along with ignored layer pairs and global settings that Reset restores.
    /// </summary>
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
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        ContinuousDynamic
    }

    public enum ConfigurableJointMotion
    {
        Locked,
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

    /// <summary>One to an object, as in the engine: adding a second returns null.</summary>
    [DisallowMultipleComponent]
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public float maxAngularVelocity = 7f;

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

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            velocity += Change(force, mode, mass);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            // The torque is divided by mass. Unity divides it by the body's inertia tensor, so the
            // angular change here differs from the engine's for the same torque.
            angularVelocity += Change(torque, mode, mass);
        }

        /// <summary>
        /// The transform's rotation is set at once. Unity applies MoveRotation during the next
        /// physics step.
        /// </summary>
        public void MoveRotation(Quaternion newRotation) => rotation = newRotation;

        /// <summary>
        /// The body is empty because this stub has no sleeping bodies. In Unity this call wakes a
        /// sleeping body.
        /// </summary>
        public void WakeUp()
        {
        }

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

    public class Collider : Component
    {
        public bool isTrigger;
        private bool colliderEnabled = true;

        public bool enabled
        {
            get => colliderEnabled;
            set => colliderEnabled = value;
        }

        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
    }

    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    public struct WheelHit
    {
        public Vector3 point;
    }

    public class WheelCollider : Collider
    {
        public float radius = 0.5f;
        public float mass = 20f;
        public Vector3 center;
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { stiffness = 1f };
        public float motorTorque;
        public float brakeTorque;
        public float rpm;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        /// <summary>
        /// A wheel counts as grounded when its world centre is within its radius of y = 0, and
        /// nothing is cast against colliders. Unity casts against the scene's colliders and uses
        /// the suspension distance.
        /// </summary>
        public bool isGrounded => WorldCenter.y <= radius + 1e-4f;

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
                point = new Vector3(c.x, 0f, c.z)
            };
            return true;
        }
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public bool enableCollision;
        public bool enablePreprocessing = true;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion;
        public ConfigurableJointMotion yMotion;
        public ConfigurableJointMotion zMotion;
        public ConfigurableJointMotion angularXMotion;
        public ConfigurableJointMotion angularYMotion;
        public ConfigurableJointMotion angularZMotion;
        public JointDrive xDrive;
        public JointDrive yDrive;
        public JointDrive zDrive;
        public JointDrive slerpDrive;
        public RotationDriveMode rotationDriveMode;
        public JointProjectionMode projectionMode;
        public float projectionDistance = 0.1f;
        public float projectionAngle = 180f;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only Unity's built-in layer names are known here. Names a project gives to its own
        /// layers come back empty.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Physics.LayerNames[layer] : "";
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

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignoredLayers[layer1, layer2] = ignore;
            ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];
    }
}
