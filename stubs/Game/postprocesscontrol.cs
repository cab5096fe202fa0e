/*
 * Plain stand-in for the game's postprocesscontrol class, written from the mod's calls: the mod
 * patches Update. The stand-in has no post-processing and only counts its updates.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class postprocesscontrol : MonoBehaviour
{
    private int updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        updates++;
    }
}
