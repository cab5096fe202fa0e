/*
 * Plain stand-in for the game's setcenterofmass class, written from the mod's calls: the mod
 * patches Pause and UnPause, which make this object's Rigidbody kinematic and give it back the
 * state it had.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class setcenterofmass : MonoBehaviour
{
    private bool paused;
    private bool wasKinematic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb == null || paused)
        {
            return;
        }
        wasKinematic = rb.isKinematic;
        rb.isKinematic = true;
        paused = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnPause()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb == null || !paused)
        {
            return;
        }
        rb.isKinematic = wasKinematic;
        paused = false;
    }
}
