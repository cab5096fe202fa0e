/*
 * Plain stand-in for the game's enginescript class, written from the mod's calls (src/ reads and
 * writes these fields, calls CalcTorque, patches Update and reads nextRpm by name). Update moves
 * rpm toward the speed the gas asks for and turns the torque curve into output; there is no other
 * engine simulation.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class enginescript : MonoBehaviour
{
    public float rpm;
    public float maxRpm = 2500f;
    public float shutdownRpm = 500f;
    public float drpm;
    public float wrpm;
    public bool running;
    public bool start;
    public bool canRun = true;
    public bool kickstart;

    public float gas;
    public float clutch;
    public float output;
    public float actualOutput;
    public float brakeOutput;

    /// <summary>
    /// Torque in Nm over engine speed in rpm; none past 3000.
    /// </summary>
    public AnimationCurve torqueCurve = new AnimationCurve(
        new Keyframe(0f, 0f),
        new Keyframe(1000f, 900f),
        new Keyframe(1500f, 1200f),
        new Keyframe(2500f, 800f),
        new Keyframe(3000f, 0f));

    public float temp = 20f;
    public float OilWeak;
    public float TempWeak;
    public float suppliedFuel;
    public float consumedFuel;
    public float actualFuel = 1f;

    private float nextRpm;

    public float CalcTorque(float atRpm)
    {
        return torqueCurve.Evaluate(atRpm);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!running)
        {
            rpm = Mathf.MoveTowards(rpm, 0f, 2000f * Time.deltaTime);
            nextRpm = rpm;
            output = 0f;
            actualOutput = 0f;
            brakeOutput = 0f;
            return;
        }

        float idleRpm = shutdownRpm + 200f;
        nextRpm = Mathf.Lerp(idleRpm, maxRpm, gas);
        drpm = nextRpm - rpm;
        rpm = Mathf.MoveTowards(rpm, nextRpm, 3000f * Time.deltaTime);
        wrpm = rpm;

        output = CalcTorque(rpm) * gas;
        actualOutput = output * actualFuel;
        brakeOutput = gas < 0.05f ? CalcTorque(rpm) * 0.1f : 0f;
        suppliedFuel = gas * Time.deltaTime;
        consumedFuel += suppliedFuel;
        temp = Mathf.MoveTowards(temp, 90f, Time.deltaTime);
    }
}
