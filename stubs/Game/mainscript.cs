/*
 * Plain stand-in for the game's mainscript class, written from the mod's calls: the static M, the
 * player, a few tuning values, the wheel hub table, the nested fluid types (the mod patches
 * fluidcontainer.pour), and PauseRBs/UnPauseRBs, which make the world's Rigidbodies kinematic and
 * give them back their own state. Awake also brings up the game's settings (settingsscript.s).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class mainscript : MonoBehaviour
{
    public enum fluidenum
    {
        water,
        fuel,
        oil,
        coolant,
    }

    /// <summary>
    /// An amount of one fluid type in a container.
    /// </summary>
    [Serializable]
    public class fluid
    {
        public fluidenum type;
        public float amount;
    }

    /// <summary>
    /// A container of fluids holding at most maxC in total. Emptied fluids keep their entry with
    /// an amount of 0, so fluids never changes while someone walks it.
    /// </summary>
    [Serializable]
    public class fluidcontainer
    {
        public List<fluid> fluids = new List<fluid>();
        public float maxC = 20f;

        public float GetAmount()
        {
            float total = 0f;
            foreach (fluid f in fluids)
            {
                total += f.amount;
            }
            return total;
        }

        /// <summary>
        /// Share of the content that is of this type, 0 to 1.
        /// </summary>
        public float GetPercent(fluidenum type)
        {
            float total = GetAmount();
            if (total <= 0f)
            {
                return 0f;
            }
            float ofType = 0f;
            foreach (fluid f in fluids)
            {
                if (f.type == type)
                {
                    ofType += f.amount;
                }
            }
            return ofType / total;
        }

        /// <summary>
        /// Adds value of one type (takes it out when negative), limited by the room left and by
        /// what the container holds; returns the amount actually changed.
        /// </summary>
        public float ChangeOne(float value, fluidenum type)
        {
            fluid entry = null;
            foreach (fluid f in fluids)
            {
                if (f.type == type)
                {
                    entry = f;
                    break;
                }
            }

            if (value >= 0f)
            {
                float accepted = Mathf.Min(value, Mathf.Max(0f, maxC - GetAmount()));
                if (accepted <= 0f)
                {
                    return 0f;
                }
                if (entry == null)
                {
                    entry = new fluid { type = type };
                    fluids.Add(entry);
                }
                entry.amount += accepted;
                return accepted;
            }

            if (entry == null)
            {
                return 0f;
            }
            float taken = Mathf.Min(-value, entry.amount);
            entry.amount -= taken;
            return -taken;
        }

        /// <summary>
        /// Moves value from C2 into this container, each type in proportion to its share of C2;
        /// with filter on, only the types in toFilter move.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void pour(fluidcontainer C2, float value, bool directPour, bool filter, List<fluidenum> toFilter)
        {
            if (C2 == null || C2 == this)
            {
                return;
            }
            foreach (fluid f in C2.fluids.ToArray())
            {
                if (filter && (toFilter == null || !toFilter.Contains(f.type)))
                {
                    continue;
                }
                float wanted = Mathf.Min(value * C2.GetPercent(f.type), f.amount);
                float received = ChangeOne(wanted, f.type);
                C2.ChangeOne(-received, f.type);
            }
        }
    }

    /// <summary>
    /// Mass and tyre slip of one kind of wheel hub, indexed by kerekagyenum.
    /// </summary>
    [Serializable]
    public class kerekagyproperty
    {
        public float mass;
        public float slip1;
        public float slip2;
    }

    public static mainscript M;

    public fpscontroller player;
    public bool crsrLocked = true;
    public float sleepModifier = 1f;
    public float CarMinSpeedDif = 2f;
    public float CarMaxSpeedDif = 10f;
    public float WheelSlip1 = 1f;
    public float WheelSlip2 = 1f;
    public kerekagyproperty[] kerekagyProperties =
    {
        new kerekagyproperty { mass = 20f, slip1 = 1f, slip2 = 1f },
        new kerekagyproperty { mass = 40f, slip1 = 1.2f, slip2 = 1.1f },
    };

    private readonly List<Rigidbody> pausedRBs = new List<Rigidbody>();

    /// <summary>
    /// The game's settings are always loaded alongside the main script; the mod reads
    /// settingsscript.s.S without a null check.
    /// </summary>
    private void Awake()
    {
        M = this;
        if (settingsscript.s == null)
        {
            gameObject.AddComponent<settingsscript>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PauseRBs()
    {
        foreach (Rigidbody rb in FindObjectsOfType<Rigidbody>())
        {
            if (!rb.isKinematic)
            {
                rb.isKinematic = true;
                pausedRBs.Add(rb);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnPauseRBs()
    {
        foreach (Rigidbody rb in pausedRBs)
        {
            if (rb != null)
            {
                rb.isKinematic = false;
            }
        }
        pausedRBs.Clear();
    }
}
