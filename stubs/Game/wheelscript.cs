/*
 * Plain stand-in for the game's wheelscript class, written from the mod's calls: the tyre slot
 * (gumi), the data store, the mass script and the rim radius. Start, which the mod replaces,
 * refreshes radius, s1, s2 and mass in data once a second. A wheel always has its tyre slot and
 * mass script (the mod's Refresh reads both without a null check), so Awake adds them when the
 * host has not.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class wheelscript : MonoBehaviour
{
    public partslotscript gumi;
    public datascript data = new datascript();
    public massScript mass;
    public float felniRadius = 0.4f;

    private void Awake()
    {
        if (gumi == null)
        {
            gumi = GetComponent<partslotscript>();
            if (gumi == null)
            {
                gumi = gameObject.AddComponent<partslotscript>();
            }
        }
        if (mass == null)
        {
            mass = GetComponent<massScript>();
            if (mass == null)
            {
                mass = gameObject.AddComponent<massScript>();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        StartCoroutine(RefreshLoop());
    }

    private IEnumerator RefreshLoop()
    {
        while (true)
        {
            Refresh();
            yield return new WaitForSeconds(1f);
        }
    }

    private void Refresh()
    {
        gumiscript tyre = gumi != null && gumi.part != null && gumi.part.p != null ? gumi.part.p.gumi : null;
        mainscript main = mainscript.M;
        data.SetFloat("radius", tyre != null ? tyre.radius : felniRadius);
        data.SetFloat("s1", tyre != null ? tyre.slip1 : (main != null ? main.WheelSlip1 : 1f));
        data.SetFloat("s2", tyre != null ? tyre.slip2 : (main != null ? main.WheelSlip2 : 1f));
        data.SetFloat("mass", mass != null ? mass.Mass() : 20f);
    }
}
