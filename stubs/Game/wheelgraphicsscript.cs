/*
 * Plain stand-in for the game's wheelgraphicsscript class, written from the mod's calls: the
 * wheel collider(s) W and W2, the wheel mesh transform T, the car, the wheel slot and the hub
 * values, and Update, Graphics, WheelSize and GetRadius, which the mod patches or calls. Update
 * runs Graphics (turns T with the wheel's rpm) and WheelSize (gives the colliders the fitted
 * wheel's radius, mass and friction stiffness).
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class wheelgraphicsscript : MonoBehaviour
{
    public WheelCollider W;
    public WheelCollider W2;
    public Transform T;
    public carscript car;
    public partslotscript slot;
    public float sideStiffnessModifier;
    public kerekagyenum secondaryKerekagyType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Graphics();
        WheelSize();
    }

    /// <summary>
    /// Turns the wheel mesh about its axle by the collider's rpm.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Graphics()
    {
        if (W == null || T == null)
        {
            return;
        }
        T.localRotation = T.localRotation * Quaternion.Euler(W.rpm * 6f * Time.deltaTime, 0f, 0f);
    }

    /// <summary>
    /// Radius, mass and stiffness from the fitted wheel's data, else from the hub table.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WheelSize()
    {
        if (W == null)
        {
            return;
        }
        W.radius = GetRadius();

        WheelFrictionCurve forward = W.forwardFriction;
        WheelFrictionCurve sideways = W.sidewaysFriction;
        wheelscript wheel = FittedWheel();
        if (wheel != null)
        {
            float wheelMass = wheel.data.GetFloat("mass");
            W.mass = wheelMass != 0f ? wheelMass : 20f;
            forward.stiffness = wheel.data.GetFloat("s1");
            float side = wheel.data.GetFloat("s2");
            sideways.stiffness = sideStiffnessModifier != 0f ? side * sideStiffnessModifier : side;
        }
        else if (mainscript.M != null)
        {
            int hub = car != null ? (int)car.kerekagyType : (int)secondaryKerekagyType;
            mainscript.kerekagyproperty props = mainscript.M.kerekagyProperties[hub];
            W.mass = props.mass;
            forward.stiffness = props.slip1;
            sideways.stiffness = props.slip2;
        }
        W.forwardFriction = forward;
        W.sidewaysFriction = sideways;

        if (W2 != null)
        {
            W2.radius = W.radius;
            W2.forwardFriction = W.forwardFriction;
            W2.sidewaysFriction = W.sidewaysFriction;
        }
    }

    /// <summary>
    /// The fitted wheel's radius from its data, or the collider's own radius.
    /// </summary>
    public float GetRadius()
    {
        wheelscript wheel = FittedWheel();
        float radius = wheel != null ? wheel.data.GetFloat("radius") : 0f;
        if (radius > 0f)
        {
            return radius;
        }
        return W != null ? W.radius : 0f;
    }

    private wheelscript FittedWheel()
    {
        return slot != null && slot.part != null && slot.part.p != null ? slot.part.p.wheel : null;
    }
}
