/*
 * Plain stand-in for the game's rearlights class, written from the mod's calls: the brake lamp
 * renderers and their lit and unlit materials. On a car, Update gives the lamps the lit material
 * while the car brakes; on a trailer (no carscript on its root) it leaves them to others.
 */
using UnityEngine;

public class rearlights : MonoBehaviour
{
    public Renderer[] FLamp = new Renderer[0];
    public Material FLampOn;
    public Material FLampOff;

    private void Update()
    {
        carscript car = transform.root.GetComponent<carscript>();
        if (car == null || FLamp == null)
        {
            return;
        }
        Material lamp = car.brake > 0f ? FLampOn : FLampOff;
        foreach (Renderer r in FLamp)
        {
            if (r != null)
            {
                r.material = lamp;
            }
        }
    }
}
