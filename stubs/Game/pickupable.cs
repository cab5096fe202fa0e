/*
 * Plain stand-in for the game's pickupable class, written from the mod's calls: the fields the
 * mod sets on the tow hook grip and the two set-up calls it makes once the grip is enabled.
 */
using System.Collections.Generic;
using UnityEngine;

public class pickupable : MonoBehaviour
{
    public attachablescript attach;
    public massScript mass;
    public List<Collider> cols = new List<Collider>();
    public List<Collider> cols2 = new List<Collider>();
    public List<partslotscript> slots = new List<partslotscript>();
    public bool canPickupItself;
    public bool canInventory = true;

    /// <summary>
    /// The game sorts the item's colliders into its layers here; the stand-in keeps the layers
    /// as they are.
    /// </summary>
    public void LayerStart()
    {
    }

    /// <summary>
    /// The game brings the item's inventory slots up to date here; the stand-in has no inventory.
    /// </summary>
    public void SyncInventory()
    {
    }
}
