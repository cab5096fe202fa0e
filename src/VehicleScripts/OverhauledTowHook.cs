/*
 * Builds a second, grabbable grip body in front of a tow hook and ties the grip and hook together
 * on every physics step. Awake gives the hook a collider and a Rigidbody. Start replaces the
 * hook's attachablescript, builds the grip with its own Rigidbody, collider and pickup components,
 * then starts a coroutine that enables the grip's pickupable one frame later. FixedUpdate runs one
 * of two modes: with both ends attached to vehicles, it pushes the two bodies toward a 0.5 unit
 * gap, keeps the rear vehicle from outrunning the front one and turns it to face the front;
 * otherwise it pulls the loose grip back along the tow line. Awake, Start, FixedUpdate and the
 * coroutine all return at once when the config flag is off, so the hook then keeps its stock
 * behaviour.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LongHaulOverhaul.Config;
using UnityEngine;

namespace LongHaulOverhaul.VehicleScripts;

[DisallowMultipleComponent]
public class OverhauledTowHook : MonoBehaviour
{
    /// <summary>
    /// Optional grip prefab. When it is null, Start makes an empty GameObject instead. Every
    /// component on the prefab's root except Transform is destroyed, so only the transform and its
    /// child objects carry over.
    /// </summary>
    [SerializeField] private GameObject hookEndPrefab;
    /// <summary>
    /// Force per unit of rear-vehicle mass at full stretch. For a 800 mass rear body at full
    /// interpolant, each end gets 25 * 800 = 20000 N.
    /// </summary>
    [SerializeField] private float maxForce = 25f;
    
    /// <summary>
    /// Grip object built in Start. FixedUpdate treats it being null as setup not finished and does
    /// nothing.
    /// </summary>
    private GameObject towHookGrip;
    
    private Rigidbody gripRb;
    
    private Rigidbody towHookRb;
    
    private attachablescript towHookAttach;
    
    private attachablescript attachGrip;
    
    /// <summary>
    /// Makes the snap of the rear vehicle into place happen once per attachment. It is cleared
    /// whenever either end is detached, so the next hookup snaps again.
    /// </summary>
    private bool hasTeleported;
    
    /// <summary>
    /// Both vehicle bodies are looked up again from the attach targets on every step rather than
    /// kept between hookups.
    /// </summary>
    private Rigidbody frontCarRb;
    
    private Rigidbody rearCarRb;
    
    /// <summary>
    /// Joint found on the grip or on the rear vehicle's root. Its six axes are kept locked while
    /// towing, and it is dropped when the grip comes loose so the next attachment searches again.
    /// </summary>
    private ConfigurableJoint gripJoint;
    
    /// <summary>
    /// Rest length of the tow line. It is used for the grip's spawn offset, the rest length of the
    /// force model and the fallback position.
    /// </summary>
    private const float targetDistance = 0.5f;
    
    private const float maxForceDistance = 0.75f;
    
    /// <summary>
    /// Width of the force ramp rather than a minimum. Being 0.25 off target already gives full
    /// force.
    /// </summary>
    private const float minForceDistance = 0.25f;
    
    /// <summary>
    /// Share of the gap closed per step when loose. A grip 0.2 off target moves 0.02 in one step.
    /// </summary>
    private const float correctionFactor = 0.1f;
    
    /// <summary>
    /// Caps only the loose grip's speed; the mass of 10 on the hook and grip bodies is set
    /// separately.
    /// </summary>
    private const float maxVelocity = 10f; // Maximum velocity in units per second
    
    /// <summary>
    /// Slerp fraction per step is this times fixedDeltaTime. With a 0.02 s step, 10% of the
    /// remaining turn is done each step.
    /// </summary>
    private const float rotationCorrectionSpeed = 5f; // Speed for adjusting rotation (lower = slower adjustment)
    
    private const float speedPercentOffset = 0.01f;
    
    private const float minSpeedThreshold = 0.01f;
    
    private void Awake()
    {
        if (!ConfigManager.Settings.EnableOverhauledTowHook)
        {
            return;
        }

        // Add a box collider to the hook
        if (GetComponent<Collider>() == null)
        {
            // Gives the hook a 0.15 cube collider only when it has none, so Start has a collider
            // to hand to attachablescript.
            BoxCollider hookCollider = gameObject.AddComponent<BoxCollider>();
            hookCollider.size = new Vector3(0.15f, 0.15f, 0.15f);
        }
        
        // Add rigidbody to hook if it doesn't have one
        towHookRb = GetComponent<Rigidbody>();
        if (towHookRb == null)
        {
            // Only a newly added body gets these settings. An existing Rigidbody keeps its own,
            // apart from the mass that Start overwrites.
            towHookRb = gameObject.AddComponent<Rigidbody>();
            towHookRb.mass = 10f;
            towHookRb.isKinematic = false;
            towHookRb.useGravity = true;
            towHookRb.interpolation = RigidbodyInterpolation.Interpolate;
            towHookRb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }
    }
    
    private void Start()
    {
        if (!ConfigManager.Settings.EnableOverhauledTowHook)
        {
            return;
        }

        // Remove any existing attachablescript from the hook
        attachablescript existingAttach = GetComponent<attachablescript>();
        if (existingAttach != null)
        {
            // The hook's old attachablescript is removed so the pickupable below can point at the
            // one set up here.
            Destroy(existingAttach);
        }

        // Add attachablescript with collider to the hook
        Collider hookCollider = GetComponent<Collider>();
        if (hookCollider != null)
        {
            towHookAttach = gameObject.AddComponent<attachablescript>();
            // The hook's attachment uses only this single collider, with the same tipus value as
            // the grip at 171.
            towHookAttach.C = new List<Collider> { hookCollider };
            towHookAttach.useColliderAttachPoint = false;
            towHookAttach.parentAtAttach = false;
            towHookAttach.lockRotation = false;
            towHookAttach.targetPosRot = false;
            towHookAttach.ConnectCars = false;
            towHookAttach.tipus = ["utanfuto"];
            
            // Ensure pickupable uses this attachablescript
            pickupable hookPickupable = GetComponent<pickupable>();
            if (hookPickupable != null)
            {
                hookPickupable.attach = towHookAttach;
            }
        }

        // Calculate position in front of the hook
        Vector3 localOffset = new Vector3(0, 0, targetDistance);
        // Spawns the grip 0.5 units along the hook's local forward axis.
        Vector3 position = transform.TransformPoint(localOffset);
        
        if (hookEndPrefab != null)
        {
            towHookGrip = Instantiate(hookEndPrefab, position, Quaternion.identity);
        }
        else
        {
            towHookGrip = new GameObject("TowHookGrip");
            towHookGrip.transform.position = position;
            towHookGrip.transform.rotation = Quaternion.identity;
        }

        // Remove all existing components except Transform
        foreach (Component comp in towHookGrip.GetComponents<Component>())
        {
            if (comp.GetType() != typeof(Transform))
            {
                // Destroyed at once, so a Rigidbody from the prefab is gone before the new one
                // is added below.
                DestroyImmediate(comp);
            }
        }

        gripRb = towHookGrip.AddComponent<Rigidbody>();
        gripRb.mass = 10f;
        gripRb.isKinematic = false;
        gripRb.useGravity = true;
        gripRb.interpolation = RigidbodyInterpolation.Interpolate;
        gripRb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        
        // Ensure both hooks have the same mass for balanced force application
        towHookRb.mass = gripRb.mass;

        BoxCollider col = towHookGrip.AddComponent<BoxCollider>();
        col.size = new Vector3(0.15f, 0.15f, 0.15f);

        massScript massScript = towHookGrip.AddComponent<massScript>();
        massScript.tanks = [];

        pickupable hookPickup = towHookGrip.AddComponent<pickupable>();
        // The pickupable is created disabled. The coroutine enables it and calls LayerStart and
        // SyncInventory after the frame ends.
        hookPickup.enabled = false;
        hookPickup.mass = massScript;
        hookPickup.cols = [];
        hookPickup.cols2 = [];
        hookPickup.slots = [];
        hookPickup.canPickupItself = true;
        hookPickup.canInventory = false;

        attachGrip = towHookGrip.AddComponent<attachablescript>();
        attachGrip.C = [col];
        attachGrip.useColliderAttachPoint = false;
        attachGrip.parentAtAttach = false;
        attachGrip.lockRotation = false;
        attachGrip.targetPosRot = false;
        attachGrip.ConnectCars = false;
        attachGrip.tipus = ["utanfuto"];

        // Picking up the grip uses the grip's own attachablescript, not the hook's.
        hookPickup.attach = attachGrip;

        visszarako visszarako = towHookGrip.AddComponent<visszarako>();
        visszarako.rb = true;
        visszarako.RB = gripRb;
        visszarako.moveWhenParented = true;
        visszarako.terrain = true;

        // Ignore collisions between grip and hook
        if (hookCollider != null && col != null)
        {
            // Without this, the grip spawned 0.5 units away would collide with the hook whenever
            // the line shortens.
            Physics.IgnoreCollision(col, hookCollider);
        }

        // Trigger setting to make sure that the hook doesn't collide with other items
        foreach (Collider hookTrigger in GetComponentsInChildren<Collider>())
        {
            if (hookTrigger != null && hookTrigger != hookCollider)
            {
                // Every other collider on the hook and its children becomes a trigger, so only the
                // collider given to attachablescript stays solid.
                hookTrigger.isTrigger = true;
            }
        }

        StartCoroutine(InitializeComponents(towHookGrip, hookPickup));
    }

    private void FixedUpdate()
    {
        // Skips the whole step when the feature is off or Start has not built the grip and both
        // attachablescripts.
        if (!ConfigManager.Settings.EnableOverhauledTowHook || towHookGrip == null || gripRb == null || attachGrip == null || towHookAttach == null)
        {
            return;
        }
        
        // Check both hooks are attached
        if (attachGrip.target != null && attachGrip.target.target != null)
        {
            // The rear vehicle is whatever Rigidbody sits on the root of the grip's attach target.
            rearCarRb = attachGrip.target.target.root.GetComponent<Rigidbody>();
            if (rearCarRb != null)
            {
                if (gripJoint == null)
                {
                    gripJoint = towHookGrip.GetComponent<ConfigurableJoint>();
                    if (gripJoint == null)
                    {
                        gripJoint = attachGrip.target.target.root.GetComponent<ConfigurableJoint>();
                    }
                    if (gripJoint != null)
                    {
                        gripJoint.xMotion = ConfigurableJointMotion.Locked;
                        gripJoint.yMotion = ConfigurableJointMotion.Locked;
                        gripJoint.zMotion = ConfigurableJointMotion.Locked;
                        gripJoint.angularXMotion = ConfigurableJointMotion.Locked;
                        gripJoint.angularYMotion = ConfigurableJointMotion.Locked;
                        gripJoint.angularZMotion = ConfigurableJointMotion.Locked;
                    }
                }
                else
                {
                    // The joint's axes are checked on every step and locked again if anything has
                    // changed them since.
                    if (gripJoint.angularXMotion != ConfigurableJointMotion.Locked ||
                        gripJoint.angularYMotion != ConfigurableJointMotion.Locked ||
                        gripJoint.angularZMotion != ConfigurableJointMotion.Locked ||
                        gripJoint.xMotion != ConfigurableJointMotion.Locked ||
                        gripJoint.yMotion != ConfigurableJointMotion.Locked ||
                        gripJoint.zMotion != ConfigurableJointMotion.Locked)
                    {
                        gripJoint.xMotion = ConfigurableJointMotion.Locked;
                        gripJoint.yMotion = ConfigurableJointMotion.Locked;
                        gripJoint.zMotion = ConfigurableJointMotion.Locked;
                        gripJoint.angularXMotion = ConfigurableJointMotion.Locked;
                        gripJoint.angularYMotion = ConfigurableJointMotion.Locked;
                        gripJoint.angularZMotion = ConfigurableJointMotion.Locked;
                    }
                }

                frontCarRb = towHookAttach.target?.target?.root.GetComponent<Rigidbody>();

                if (frontCarRb != null)
                {
                    float frontVelocity = frontCarRb.velocity.magnitude;
                    float backVelocity = rearCarRb.velocity.magnitude;
                    // Tolerance is 1% of the front speed, but never below 0.01. Front at 20 and
                    // rear at 20.5 gives a gap of 0.5, which is above 0.2, so the rear velocity is
                    // rescaled to length 20 and keeps its direction.
                    float velocityTolerance = Mathf.Max(frontVelocity * speedPercentOffset, minSpeedThreshold);
                    
                    if (backVelocity - frontVelocity > velocityTolerance)
                    {
                        Vector3 dir = rearCarRb.velocity.normalized;
                        rearCarRb.velocity = dir * frontVelocity;
                    }

                    Vector3 directionToFront = frontCarRb.position - rearCarRb.position;
                    
                    if (directionToFront != Vector3.zero)
                    {
                        // Uses world up, so the rear vehicle is also turned to pitch toward the
                        // front body's position.
                        Quaternion desiredRotation = Quaternion.LookRotation(directionToFront, Vector3.up);
                        rearCarRb.MoveRotation(Quaternion.Slerp(rearCarRb.rotation, desiredRotation, rotationCorrectionSpeed * Time.fixedDeltaTime));
                    }
                }
            }
        }
        else
        {
            gripJoint = null;
        }

        Vector3 toHook = towHookGrip.transform.position - transform.position;
        float distance = toHook.magnitude;

        // A zero gap has no direction to normalize, so the step ends here and the rotation
        // alignment below is skipped as well.
        if (distance == 0f) return;

        Vector3 towDirection = toHook.normalized;

        if (attachGrip.target != null && attachGrip.target.target != null && 
            towHookAttach.target != null && towHookAttach.target.target != null)
        {
            frontCarRb = towHookAttach.target.target.root.GetComponent<Rigidbody>();
            rearCarRb = attachGrip.target.target.root.GetComponent<Rigidbody>();
            
            if (rearCarRb != null && frontCarRb != null && !hasTeleported)
            {
                // Teleport the rear car so the grip sits at the target distance from the hook
                Vector3 gripTargetPosition = transform.position + towDirection * targetDistance;
                Vector3 offsetVector = rearCarRb.position - towHookGrip.transform.position;
                // Moves the rear body by the same offset that takes the grip to 0.5 units from the
                // hook along the current line. The rear body keeps its position relative to the
                // grip.
                Vector3 rearCarTargetPosition = gripTargetPosition + offsetVector;
                rearCarRb.position = rearCarTargetPosition;
                hasTeleported = true;
            }
            
            // Two-way force application to the grip and hook bodies
            if (rearCarRb != null && frontCarRb != null)
            {
                float interpolant = 0f;
                Vector3 gripForce = Vector3.zero;
                Vector3 hookForce = Vector3.zero;

                // Use the rear vehicle rigidbody mass to scale the forces
                float rearCarMass = rearCarRb.mass;
                // Force application if rear hook is too far away from the front hook
                if (distance > targetDistance)
                {
                    // Distance 0.6 gives (0.6 - 0.5) / 0.25 = 0.4, and 0.75 or more gives 1. The
                    // grip is then pulled toward the hook and the hook toward the grip.
                    interpolant = Mathf.Clamp01((distance - targetDistance) / minForceDistance);
                    gripForce = towDirection * maxForce * interpolant * rearCarMass * -1f;
                    hookForce = gripForce * -1f;
                }
                // Push force when hooks are too close
                else if (distance < targetDistance)
                {
                    // Same ramp compressed. A distance of 0.4 gives 0.4, and the signs flip so the
                    // two ends push apart.
                    interpolant = Mathf.Clamp01((targetDistance - distance) / minForceDistance);
                    gripForce = towDirection * maxForce * interpolant * rearCarMass;
                    hookForce = gripForce * -1f;
                }

                // Apply force to the grip and hook bodies
                gripRb.AddForce(gripForce, ForceMode.Force);
                // Both forces are scaled by the rear vehicle's mass but act on the 10-mass hook
                // and grip bodies.
                towHookRb.AddForce(hookForce, ForceMode.Force);
            }
        }
        else
        {
            // Reaching here means at least one end is free, so the next full hookup snaps the rear
            // vehicle again.
            hasTeleported = false;
            // Fall back to normal tow hook logic
            // Correct position if the hook has drifted too far
            Vector3 desiredGripPosition = transform.position + towDirection * targetDistance;
            Vector3 correction = (desiredGripPosition - towHookGrip.transform.position) * correctionFactor;
            towHookGrip.transform.position += correction;

            // Maintain relative velocity along tow direction
            Vector3 relativeVelocity = gripRb.velocity - towHookRb.velocity;
            Vector3 alongTowVelocity = Vector3.Project(relativeVelocity, towDirection);
            Vector3 perpendicularVelocity = relativeVelocity - alongTowVelocity;
            // Removes the grip's velocity relative to the hook along the tow line and keeps only
            // its sideways relative motion.
            gripRb.velocity = towHookRb.velocity + perpendicularVelocity;

            // Counteract gravity along towDirection
            Vector3 gravityAlongTowDirection = Vector3.Project(Physics.gravity * gripRb.mass, towDirection);
            // Cancels the part of gravity pointing along the line, leaving only the sideways part
            // to make the grip swing.
            gripRb.AddForce(-gravityAlongTowDirection, ForceMode.Force);
            
            // Cap maximum velocity
            if (gripRb.velocity.magnitude > maxVelocity)
            {
                gripRb.velocity = gripRb.velocity.normalized * maxVelocity;
            }
        }

        // Align the hook's rotation to the direction of the grip
        Vector3 hookToGrip = towHookGrip.transform.position - transform.position;
        if (hookToGrip != Vector3.zero)
        {
            // The hook's rotation is written directly on every step, overriding whatever rotation
            // physics gave it.
            transform.rotation = Quaternion.LookRotation(hookToGrip);
        }

        // Align the grip's rotation to the direction of the hook only if no vehicle is attached to the grip
        if ((attachGrip.target == null) || (attachGrip.target.target == null))
        {
            Vector3 gripLookDirection = transform.position - towHookGrip.transform.position;
            if (gripLookDirection != Vector3.zero)
            {
                towHookGrip.transform.rotation = Quaternion.LookRotation(gripLookDirection);
            }
        }
    }
    
    private IEnumerator InitializeComponents(GameObject obj, pickupable pickup)
    {
        if (!ConfigManager.Settings.EnableOverhauledTowHook)
        {
            yield break;
        }

        // Waits until the end of the frame, after the grip's new components are in place.
        yield return new WaitForEndOfFrame();

        // Enable and activate components after delay
        pickup.enabled = true;
        pickup.LayerStart();
        pickup.SyncInventory();

        Rigidbody objRb = obj.GetComponent<Rigidbody>();
        if (objRb != null)
        {
            // Sets the grip's mass to 10 again, the value it was given in Start.
            objRb.mass = 10f;
        }
    }
}
