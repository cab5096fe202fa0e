/*
 * Plain stand-in for the game's talajnezo class (the ground effects under a car), written from
 * the mod's calls: its particle systems with their emission modules, the slide sound source and
 * FixedUpdate, which the mod patches. FixedUpdate keeps the particle systems emitting.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class talajnezo : MonoBehaviour
{
    public ParticleSystem ps;
    public ParticleSystem grasstrail;
    public ParticleSystem[] grasss = new ParticleSystem[0];
    public ParticleSystem.EmissionModule em;
    public ParticleSystem.EmissionModule gem;
    public AudioSource SlideSource;

    private void Start()
    {
        if (ps != null)
        {
            em = ps.emission;
        }
        if (grasstrail != null)
        {
            gem = grasstrail.emission;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Emit(ps);
        Emit(grasstrail);
        if (grasss != null)
        {
            foreach (ParticleSystem gs in grasss)
            {
                Emit(gs);
            }
        }
    }

    private static void Emit(ParticleSystem system)
    {
        if (system == null)
        {
            return;
        }
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = true;
        if (system.isStopped)
        {
            system.Play();
        }
    }
}
