/*
 * Plain stand-in for the game's utanfutoscript class (a trailer), written from the mod's calls:
 * the mod only finds it (FindObjectsOfType, GetComponent) to tell trailers apart, and uses no
 * member of its own.
 */
using UnityEngine;

public class utanfutoscript : MonoBehaviour
{
}
