/*
 * Holds two fixed tables used for trailer collision handling: an array of layer indices and a set
 * of child object paths matched as exact strings. Both are static readonly fields, built once when
 * the class is first used. No methods are declared here, so callers read, and could change, the
 * collections directly.
 */
using System.Collections.Generic;
using UnityEngine;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;

namespace LongHaulOverhaul.Utility
{
    /// <summary>
    /// Static class with data members only, so every caller shares the same array and the same set
    /// instance.
    /// </summary>
    public static class TrailerCollisionUtils
    {
        /// <summary>
        /// Fourteen layer indices in ascending order, with gaps such as 15 and 17 to 19 left out.
        /// readonly fixes only which array the field refers to; any caller can still overwrite an
        /// element, and the change would be visible everywhere. Unity layers run from 0 to 31, so
        /// every entry is in range.
        /// </summary>
        public static readonly int[] NoCollideTowCarLayers = new int[] { 0, 9, 10, 11, 12, 13, 14, 16, 20, 21, 22, 23, 25, 26 };

        /// <summary>
        /// Paths run from a parent down to a child, separated by forward slashes. The default
        /// string comparer of HashSet is ordinal and case-sensitive, so spaces, numbered suffixes
        /// like "(1)" and "(Clone)" segments must match exactly, and a renamed child drops out. A
        /// single name such as WheelR matches only that exact text, not a longer path ending in it.
        /// A repeated entry in the initializer is ignored silently, because HashSet.Add returns
        /// false instead of throwing. Despite readonly, the set can still be changed through Add
        /// and Remove.
        /// </summary>
        public static readonly HashSet<string> WhitelistedPaths = new HashSet<string>
        {
            // Wheel colliders for all trailers
            "LeftWheelRot/LeftWheelSlot/LeftWheelSlotCollider",
            "RightWheelRot/RightWheelSlot/RightWheelSlotCollider (1)",
            "WheelR",
            "WheelL",
            "Cube/PlusWheelToKeepAwake (1)",
            "VonoHorog/VonoHorogCollider",
            "ColliderRS0",
            "ColliderRS1",
            "ColliderRS2",
            "ColliderRS0 (1)",
            "ColliderRS1 (1)",
            "ColliderRS2 (1)",
            "RearLicensePlate",
            "TFLROT (1)/TFL/FLWheelSlotScript",
            "TRRROT (1)/TRR/RRWheelSlotScript",
            "TRLROT (1)/TRL/RLWheelSlotScript",
            "TFRROT (1)/TFR/FRWheelSlotScript",

            // Plato
            "Plato/PlatoAjtoSlot/PlatoAjtoSlotCollider",

            // Katona
            "Katona/Katona (1)/RearDoorSlot/RearDoorSlotCollider",
            "Katona/Katona (1)/TrapDoorSlot1/TrapDoorSlotCollider",
            "Katona/Katona (1)/FedelSlot/FedelSlotCollider",
            "Katona/Katona (1)/FedelSlot (1)/FedelSlotCollider",
            "Katona/Katona (1)/FedelSlot (2)/FedelSlotCollider",
            "Katona/Katona (1)/FedelSlot (3)/FedelSlotCollider",
            "Katona/Katona (1)/FedelSlot (4)/FedelSlotCollider",
            "Katona/Katona (1)/FedelSlot (5)/FedelSlotCollider",

            // Unknown trailer
            "Collider",
            "Collider (1)",
            "Collider (2)",
            "Collider (3)",
            "Collider (4)",
            "Collider (5)",
            "FR (1)",
            "RL (1)",
            "RR (1)",
            "FL (1)",

            // Platós kocsi
            "Osszes (1)/Collider",
            "Osszes (1)/Collider (1)",
            "Osszes (1)/Collider (2)",
            "Osszes (1)/Collider (3)",
            "Osszes (1)/Collider (4)",
            "Osszes (1)/Collider (5)",
            "Osszes (1)/CapsuleCollider (8)",
            "Osszes (1)/Collider (48)",
            "Osszes (1)/Collider (49)",
            "Osszes (1)/Collider (50)",
            "Osszes (1)/Collider (51)",
            "Osszes (1)/Collider (52)",
            "Osszes (1)/Collider (53)",
            "Osszes (1)/Collider (54)",
            "Osszes (1)/Collider (55)",
            "Osszes (1)/Collider (56)",
            "Osszes (1)/Collider (57)",
            "Osszes (1)/Collider (58)",
            "Osszes (1)/Collider (59)",
            "Osszes (1)/Collider (60)",
            "Osszes (1)/Collider (61)",
            "Osszes (1)/Collider (62)",
            "Osszes (1)/Collider (63)",
            "Osszes (1)/GameObject (1)",
            "Osszes (1)/GameObject (1)/GameObject",

            // Plato
            "Plato/Plato (1)/Collider",
            "Plato/Plato (1)/Collider (1)",
            "Plato/Plato (1)/Collider (2)",
            "Plato/Plato (1)/Collider (3)",
            "Plato/Plato (1)/Collider (4)",
            "Plato/Plato (1)/Collider (5)",
            "Plato/Plato (1)/Collider (6)",
            "Plato/Plato (1)/Collider (7)",
            "Plato/Plato (1)/Collider (8)",
            "Plato/Plato (1)/CapsuleCollider",
            "Plato/Plato (1)/CapsuleCollider (1)",
            "Plato/Plato (1)/CapsuleCollider (2)",
            "Plato/Plato (1)/CapsuleCollider (3)",
            "Plato/Plato (1)/CapsuleCollider (4)",
            "Plato/Plato (1)/CapsuleCollider (5)",
            "Plato/PlatoAjtoSlot/PlatoAjto(Clone)/Rot/Collider",

            // Tanker
            "Tanker/Tanker (1)/Collider",
            "Tanker/Tanker (1)/Collider (1)",
            "Tanker/Tanker (1)/CapsuleCollider",
            "Tanker/Tanker (1)/CapsuleCollider (1)",
            "Tanker/Tanker (1)/CapsuleCollider (2)",
            "Tanker/Tanker (1)/Collider (2)",
            "Tanker/Tanker (1)/Collider (3)",
            "Tanker/TankCap (1)/TankCap",
            "Tanker/Csap/TankCap",
            "Tanker/Csap/Cso/Collider",
            "Tanker/Csap/Cso/Collider (1)",
            "Tanker/Csap/Cso/Collider (2)",
            "Tanker/Csap (1)/TankCap",
            "Tanker/Csap (1)/Cso/Collider",
            "Tanker/Csap (1)/Cso/Collider (1)",
            "Tanker/Csap (1)/Cso/Collider (2)",

            // Katona
            "Katona/Katona (1)/Collider",
            "Katona/Katona (1)/Collider (1)",
            "Katona/Katona (1)/Collider (2)",
            "Katona/Katona (1)/Collider (3)",
            "Katona/Katona (1)/Collider (4)",
            "Katona/Katona (1)/Collider (5)",
            "Katona/Katona (1)/Collider (6)",
            "Katona/Katona (1)/Collider (7)",
            "Katona/Katona (1)/Collider (8)",
            "Katona/Katona (1)/Collider (9)",
            "Katona/Katona (1)/Collider (10)",
            "Katona/Katona (1)/Collider (11)",
            "Katona/Katona (1)/Collider (12)",
            "Katona/Katona (1)/Collider (13)",
            "Katona/Katona (1)/Collider (14)",
            "Katona/Katona (1)/Collider (15)",
            "Katona/Katona (1)/Collider (16)",
            "Katona/Katona (1)/Collider (17)",
            "Katona/Katona (1)/Collider (18)",
            "Katona/Katona (1)/Collider (19)",
            "Katona/Katona (1)/Collider (20)",
            "Katona/Katona (1)/Collider (21)",
            "Katona/Katona (1)/Collider (22)",
            "Katona/Katona (1)/Collider (23)",
            "Katona/Katona (1)/Collider (24)",
            "Katona/Katona (1)/Collider (25)",
            "Katona/Katona (1)/Collider (26)",
            "Katona/Katona (1)/Collider (27)",
            "Katona/Katona (1)/Collider (28)",
            "Katona/Katona (1)/Collider (29)",
            "Katona/Katona (1)/Collider (30)",
            "Katona/Katona (1)/Collider (31)",
            "Katona/Katona (1)/Collider (32)",
            "Katona/Katona (1)/RearDoorSlot/RearDoor(Clone)/Rot/Collider",
            "Katona/Katona (1)/TrapDoorSlot1/roof fedel(Clone)/model/Collider",
            "Katona/Katona (1)/TrapDoorSlot1/roof fedel(Clone)/model/Collider (1)",
            "Katona/Katona (1)/TrapDoorSlot1/roof fedel(Clone)/model/Collider (2)",
            "Katona/Katona (1)/TrapDoorSlot1/roof fedel(Clone)/model/Collider (3)",
            "Katona/Katona (1)/TrapDoorSlot1/roof fedel(Clone)/model/Collider (4)",
            "Katona/Katona (1)/TrapDoorSlot1/roof fedel(Clone)/model/Collider (5)",
            "Katona/Katona (1)/TrapDoorSlot1/roof fedel(Clone)/model/Collider (6)",
            "Katona/Katona (1)/FedelSlot/Fedel(Clone)/Rotparent/Rot/Collider",
            "Katona/Katona (1)/FedelSlot/Fedel(Clone)/Rotparent/Rot/Collider/Collider (1)",
            "Katona/Katona (1)/FedelSlot (1)/Fedel(Clone)/Rotparent/Rot/Collider",
            "Katona/Katona (1)/FedelSlot (1)/Fedel(Clone)/Rotparent/Rot/Collider/Collider (1)",
            "Katona/Katona (1)/FedelSlot (2)/Fedel(Clone)/Rotparent/Rot/Collider",
            "Katona/Katona (1)/FedelSlot (2)/Fedel(Clone)/Rotparent/Rot/Collider/Collider (1)",
            "Katona/Katona (1)/FedelSlot (3)/Fedel(Clone)/Rotparent/Rot/Collider",
            "Katona/Katona (1)/FedelSlot (3)/Fedel(Clone)/Rotparent/Rot/Collider/Collider (1)",
            "Katona/Katona (1)/FedelSlot (4)/Fedel(Clone)/Rotparent/Rot/Collider",
            "Katona/Katona (1)/FedelSlot (4)/Fedel(Clone)/Rotparent/Rot/Collider/Collider (1)",
            "Katona/Katona (1)/FedelSlot (5)/Fedel(Clone)/Rotparent/Rot/Collider",
            "Katona/Katona (1)/FedelSlot (5)/Fedel(Clone)/Rotparent/Rot/Collider/Collider (1)",
            "Katona/Katona (1)/interior",

            // Unknown trailer
            "Cube (1)/PlusWheelToKeepAwake"
        };
    }
}
