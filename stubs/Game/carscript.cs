/*
 * Plain stand-in for the game's carscript class, written from the mod's calls (src/ reads and
 * writes these fields, patches AutoShift, SetWheel and Update, and reaches the private fields
 * below by name through Harmony's AccessTools). No vehicle physics: Update copies the pedal
 * inputs to the outputs, runs AutoShift when the gearbox is automatic and the car is being driven
 * (the mod keeps the gearbox state of one car, the driven one), holds the engine at the speed the
 * wheels turn it in gear, and hands the engine's torque and the brakes to the driven wheels
 * through SetWheel.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class carscript : MonoBehaviour
{
    /// <summary>
    /// One gear of the gearbox; index i of gears is physical gear i - 1.
    /// </summary>
    [System.Serializable]
    public class gearc
    {
        public float ratio;
    }

    public enginescript Engine;
    public Rigidbody RB;
    public List<WheelCollider> WHDriven = new List<WheelCollider>();
    public List<WheelCollider> WHBrakeOnly = new List<WheelCollider>();
    public kerekagyenum kerekagyType;

    // Pedal inputs, as the player or the host sets them.
    public float ithrottle;
    public float ibrake;
    public float iclutch;
    public float ihandbrake;
    private bool iignition;
    private bool iignitionDown;

    // Outputs the car drives with this frame.
    public float throttle;
    public float brake;
    public float clutch;
    public float handbrake;
    public float steer;
    public float speed;

    public int gear;
    public int lastgear;
    public float selectedgr;
    public float autoShiftMaxRpm = 2200f;
    public float autoShiftMinRpm = 1100f;
    public float differentialRatio = 4f;
    public bool hasReverse = true;
    public bool dontIgniteWithThorttleInAutomatic;

    public bool driving;
    public bool driving2;
    public bool isPlayerDriving;
    public bool ignition;
    public bool starting;
    public bool localIgnition;

    // Reverse, neutral, then five forward gears.
    private gearc[] gears =
    {
        new gearc { ratio = -4.5f },
        new gearc { ratio = 0f },
        new gearc { ratio = 5f },
        new gearc { ratio = 3.2f },
        new gearc { ratio = 2.1f },
        new gearc { ratio = 1.4f },
        new gearc { ratio = 1f },
    };
    private bool autoShift = true;
    private float currentTorque;
    private float maxTorque;
    private float autoMovingDirection;
    private bool pressedForward;
    private bool goForward;
    private bool goBackward;
    private float avgRpm;
    private float transMissionLerp;
    private float bikeGas;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (RB == null)
        {
            RB = GetComponent<Rigidbody>();
        }
        speed = RB != null ? Vector3.Dot(RB.velocity, transform.forward) * 3.6f : 0f;

        throttle = ithrottle;
        brake = ibrake;
        clutch = iclutch;
        handbrake = ihandbrake;
        pressedForward = ithrottle > 0f;
        goForward = speed > 0.5f;
        goBackward = speed < -0.5f;
        autoMovingDirection = goForward ? 1f : (goBackward ? -1f : 0f);

        if (iignition)
        {
            ignition = true;
            if (Engine != null && !Engine.running && Engine.canRun)
            {
                Engine.running = true;
            }
            iignition = false;
        }
        iignitionDown = false;

        if (IsAutoShift() && driving)
        {
            AutoShift();
        }

        if (Engine != null)
        {
            Engine.gas = throttle;
            Engine.clutch = clutch;
            // In gear with the clutch in, the engine turns with the driven wheels rolling at the
            // car's speed (through the gear and differential), never below idle.
            float ratio = GearRatio(gear);
            if (Engine.running && ratio != 0f && clutch < 1f && WHDriven.Count > 0 && WHDriven[0] != null)
            {
                float roadRpm = Mathf.Abs(speed / 3.6f / (2f * Mathf.PI * WHDriven[0].radius) * 60f * ratio * differentialRatio);
                Engine.rpm = Mathf.Lerp(Engine.rpm, Mathf.Max(roadRpm, Engine.shutdownRpm + 200f), 1f - clutch);
            }
        }

        currentTorque = 0f;
        avgRpm = 0f;
        foreach (WheelCollider W in WHDriven)
        {
            if (W != null)
            {
                SetWheel(W);
                currentTorque += W.motorTorque;
                avgRpm += W.rpm;
            }
        }
        if (WHDriven.Count > 0)
        {
            avgRpm /= WHDriven.Count;
        }
        maxTorque = Mathf.Max(maxTorque, currentTorque);

        foreach (WheelCollider W in WHBrakeOnly)
        {
            if (W != null)
            {
                W.brakeTorque = brake * 3000f + handbrake * 5000f;
            }
        }
    }

    /// <summary>
    /// The game's gearbox step: into first on throttle, into reverse with the brake held at a
    /// standstill (2 km/h or less), then up and down between autoShiftMinRpm and autoShiftMaxRpm.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoShift()
    {
        int topGear = gears.Length - 2;
        if (throttle > 0f && gear < 1)
        {
            ShiftTo(1, false, false);
        }
        else if (ibrake > 0f && Mathf.Abs(speed) <= 2f && hasReverse)
        {
            ShiftTo(-1, false, false);
        }
        else if (Engine != null && gear >= 1)
        {
            if (Engine.rpm > autoShiftMaxRpm && gear < topGear)
            {
                ShiftTo(gear + 1, false, false);
            }
            else if (Engine.rpm < autoShiftMinRpm && gear > 1)
            {
                ShiftTo(gear - 1, false, false);
            }
        }
    }

    /// <summary>
    /// Gives one driven wheel its share of the engine torque through the current gear, and the
    /// brakes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWheel(WheelCollider W)
    {
        float ratio = GearRatio(gear);
        float torque = 0f;
        if (Engine != null && Engine.running && WHDriven.Count > 0)
        {
            torque = Engine.actualOutput * ratio * differentialRatio * (1f - clutch) / WHDriven.Count;
        }
        transMissionLerp = 1f - clutch;
        W.motorTorque = torque;
        W.brakeTorque = brake * 3000f + handbrake * 5000f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShiftTo(int g, bool playSound, bool immediate)
    {
        int clamped = Mathf.Clamp(g, -1, gears.Length - 2);
        float oldRatio = GearRatio(gear);
        float newRatio = GearRatio(clamped);
        if (clamped != gear)
        {
            lastgear = gear;
            // With both gears forward, the engine speed follows the ratio at the same road speed.
            if (Engine != null && oldRatio > 0f && newRatio > 0f)
            {
                Engine.rpm *= newRatio / oldRatio;
            }
        }
        gear = clamped;
        selectedgr = newRatio;
    }

    public bool IsAutoShift()
    {
        return autoShift;
    }

    public bool Electronics()
    {
        return ignition;
    }

    /// <summary>
    /// The game resizes its wheel locks to the wheels here; the stand-in has none.
    /// </summary>
    public void UpdWheelLockSize()
    {
    }

    private float GearRatio(int g)
    {
        int index = g + 1;
        return index >= 0 && index < gears.Length ? gears[index].ratio : 0f;
    }
}
