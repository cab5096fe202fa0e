/*
 * Plain stand-in for the game's fpscontroller class (the player), written from the mod's calls:
 * the car the player sits in, the object held, the input state, the main script, and DrinkFill,
 * which the mod patches. Update reads the left mouse button; DrinkFill pours from the held tank
 * into the target tank while that button is held.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class fpscontroller : MonoBehaviour
{
    /// <summary>
    /// The player's input state for this frame.
    /// </summary>
    public class inputstate
    {
        public bool lmb;
    }

    public mainscript M;
    public carscript Car;
    public pickupable pickedUp;
    public inputstate input = new inputstate();

    private void Update()
    {
        if (M == null)
        {
            M = mainscript.M;
        }
        input.lmb = Input.GetMouseButton(0);
    }

    /// <summary>
    /// Pours from the held tank t1 into the tank behind the cap t2 while the button is held, the
    /// cursor is locked, t1 has fluid left and t2's tank has room; _drink is not modelled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrinkFill(tankscript t1, tankcapscript t2, bool _drink)
    {
        if (t1 == null || t2 == null || t2.Tank == null)
        {
            return;
        }
        mainscript main = M != null ? M : mainscript.M;
        if (!input.lmb || main == null || !main.crsrLocked)
        {
            return;
        }
        if (t2.Tank.F.GetAmount() >= t2.Tank.F.maxC || t1.F.GetAmount() <= 0f)
        {
            return;
        }
        t2.Tank.F.pour(t1.F, 1f * Time.deltaTime, true, false, null);
    }
}
