/*
 * Plain stand-in for the game's sandstormscript class, written from the mod's calls: the mod
 * patches Start, Update, WindScan and Wind. The stand-in only counts its wind steps; there is no
 * weather.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class sandstormscript : MonoBehaviour
{
    private bool started;
    private int windSteps;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        started = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        WindScan();
        Wind();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WindScan()
    {
        windSteps++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Wind()
    {
        windSteps++;
    }
}
