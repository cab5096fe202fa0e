/*
 * When the debug freeze setting is on, Awake makes this object's Rigidbody kinematic, freezes all
 * axes and zeroes its motion, skipping objects tagged Player. The setting is read only once, at
 * Awake.
 */
using LongHaulOverhaul.Config;
using UnityEngine;

namespace LongHaulOverhaul.VehicleScripts
{
    [DisallowMultipleComponent]
    public class DebugPhysicsLocker : MonoBehaviour
    {
        private void Awake()
        {
            if (!ConfigManager.Settings.EnableDebugPhysicsFreeze)
            {
                return;
            }

            if (gameObject.CompareTag("Player"))
            {
                return;
            }

            var rigidbody = GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.isKinematic = true;
                rigidbody.constraints = RigidbodyConstraints.FreezeAll;
                rigidbody.velocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }
        }
    }
}
