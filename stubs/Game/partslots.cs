/*
 * Plain stand-ins for the part slots the wheel scripts read, written from the mod's calls:
 * wheelscript.gumi and wheelgraphicsscript.slot are slots whose part leads through p to the
 * fitted tyre (p.gumi: radius, slip1, slip2) or wheel (p.wheel, a wheelscript), and a wheel keeps
 * its values in a data store read with GetFloat and written with SetFloat. The mod names only the
 * members; the class names here are the stand-in's own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class partslotscript : MonoBehaviour
{
    /// <summary>
    /// The part fitted in the slot, or null while it is empty.
    /// </summary>
    public partscript part;
}

public class partscript : MonoBehaviour
{
    public partpropertiesscript p;
}

public class partpropertiesscript : MonoBehaviour
{
    /// <summary>
    /// Set when the part is a tyre.
    /// </summary>
    public gumiscript gumi;

    /// <summary>
    /// Set when the part is a wheel.
    /// </summary>
    public wheelscript wheel;
}

public class gumiscript : MonoBehaviour
{
    public float radius = 0.5f;
    public float slip1 = 1f;
    public float slip2 = 1f;
}

/// <summary>
/// Named float values; a name never set reads as 0.
/// </summary>
[Serializable]
public class datascript
{
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

    public float GetFloat(string key)
    {
        return floats.TryGetValue(key, out float value) ? value : 0f;
    }

    public void SetFloat(string key, float value)
    {
        floats[key] = value;
    }
}
