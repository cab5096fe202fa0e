/*
 * Plain stand-in for the game's settingsscript class, written from the mod's calls: the static s
 * and its settings S, of which the mod reads BForceManual.
 */
using System;
using UnityEngine;

public class settingsscript : MonoBehaviour
{
    /// <summary>
    /// The player's settings.
    /// </summary>
    [Serializable]
    public class settingsdata
    {
        public bool BForceManual;
    }

    public static settingsscript s;

    public settingsdata S = new settingsdata();

    private void Awake()
    {
        s = this;
    }
}
