/*
 * Plain stand-ins for the game's tankscript and tankcapscript classes, written from the mod's
 * calls: a tank holds its fluids in F, and a cap leads to its Tank.
 */
using UnityEngine;

public class tankscript : MonoBehaviour
{
    public mainscript.fluidcontainer F = new mainscript.fluidcontainer();
}

public class tankcapscript : MonoBehaviour
{
    public tankscript Tank;
}
