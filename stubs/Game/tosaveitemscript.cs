/*
 * Plain stand-in for the game's tosaveitemscript class, written from the mod's calls: the id the
 * object has in the save.
 */
using UnityEngine;

public class tosaveitemscript : MonoBehaviour
{
    public int idInSave = -1;
}
