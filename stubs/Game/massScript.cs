/*
 * Plain stand-in for the game's massScript class, written from the mod's calls: the tanks whose
 * content counts toward the mass, and Mass().
 */
using System.Collections.Generic;
using UnityEngine;

public class massScript : MonoBehaviour
{
    public List<tankscript> tanks = new List<tankscript>();

    /// <summary>
    /// The Rigidbody's mass (20 without one) plus the fluid in the tanks, one unit per litre.
    /// </summary>
    public float Mass()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        float total = rb != null ? rb.mass : 20f;
        if (tanks != null)
        {
            foreach (tankscript tank in tanks)
            {
                if (tank != null)
                {
                    total += tank.F.GetAmount();
                }
            }
        }
        return total;
    }
}
