/*
 * Plain stand-in for the game's mountStuff class (a mount point on a vehicle), written from the
 * mod's calls: the mod hides and shows these objects and writes sType into its log.
 */
using UnityEngine;

public class mountStuff : MonoBehaviour
{
    public string sType = "";
}
