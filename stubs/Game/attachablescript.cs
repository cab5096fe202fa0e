/*
 * Plain stand-ins for the game's attachablescript class and the attach point it holds, written
 * from the mod's calls: the mod sets the colliders, the flags and the accepted kinds (tipus) on
 * the tow hook and its grip, and reads target.target.root to find the vehicle each end is attached
 * to. The attach point's class name is the stand-in's own; the mod only reads its target.
 */
using System.Collections.Generic;
using UnityEngine;

public class attachablescript : MonoBehaviour
{
    public List<Collider> C = new List<Collider>();
    public bool useColliderAttachPoint = true;
    public bool parentAtAttach = true;
    public bool lockRotation = true;
    public bool targetPosRot = true;
    public bool ConnectCars = true;
    public List<string> tipus = new List<string>();

    /// <summary>
    /// Where this is attached, or null while it hangs free.
    /// </summary>
    public attachpointscript target;
}

public class attachpointscript : MonoBehaviour
{
    /// <summary>
    /// The part of the vehicle this point sits on.
    /// </summary>
    public Transform target;
}
