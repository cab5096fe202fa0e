/*
 * Plain stand-in for the game's visszarako class, written from the mod's calls: the flags and
 * body the mod sets on the tow hook grip. The stand-in only keeps them.
 */
using UnityEngine;

public class visszarako : MonoBehaviour
{
    public bool rb;
    public Rigidbody RB;
    public bool moveWhenParented;
    public bool terrain;
}
