/*
 * Speeds up direct, unfiltered pours between fluid containers with an accelerating multiplier, and
 * resets that acceleration from the player's drink-and-fill routine. PourPatch replaces the game's
 * pour for those calls and moves each fluid type in proportion to its share. DrinkFillPatch clears
 * the shared start time and multiplier when the pour stops, so the next pour starts again at the
 * base rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LongHaulOverhaul.Config;
using LongHaulOverhaul.GeneralManagers;
using UnityEngine;
using UnityEngine.PlayerLoop;

namespace LongHaulOverhaul.Patches
{
    [HarmonyPatch(typeof(mainscript.fluidcontainer), "pour", new Type[] { typeof(mainscript.fluidcontainer), typeof(float), typeof(bool), typeof(bool), typeof(List<mainscript.fluidenum>) })]
    public static class PourPatch
    {
        // A negative value marks that no accelerated pour is in progress; here it is used to
        // detect the first call, which records Time.time and restarts the multiplier.
        public static float PourStartTime = -1f;
        public static float CurrentMultiplier = 1f;

        [HarmonyPrefix]
        public static bool Prefix(
            mainscript.fluidcontainer __instance,
            mainscript.fluidcontainer C2,
            ref float value,
            bool directPour,
            bool filter,
            List<mainscript.fluidenum> toFilter)
        {
            if (!ConfigManager.Settings.EnablePourSpeedPatch)
                return true;

            // An empty source skips both this code and the original pour.
            if (C2.fluids.Count == 0)
                return false;

            if (directPour && !filter)
            {
                if (PourStartTime < 0f)
                {
                    PourStartTime = Time.time;
                    CurrentMultiplier = 1f;
                }

                // The multiplier compounds on every call: with a PourSpeedMultiplier of 1.1 it is
                // 1.1, 1.21 and 1.331 after three calls, and it keeps growing until DrinkFillPatch
                // resets it.
                CurrentMultiplier *= ConfigManager.Settings.PourSpeedMultiplier;

                float valueMultiplied = value * CurrentMultiplier * mainscript.M.sleepModifier;

                foreach (mainscript.fluid fluid in C2.fluids)
                {
                    float percent = C2.GetPercent(fluid.type);
                    float neededValue = valueMultiplied * percent;
                    float availableAmount = fluid.amount;
                    // Each type's share is its percent of the boosted amount, capped at how much
                    // of that type the source holds.
                    float pourAmount = Mathf.Min(neededValue, availableAmount);

                    float receivedValue = __instance.ChangeOne(pourAmount, fluid.type);
                    // The source loses only what the target reports it accepted, so a nearly full
                    // target leaves the rest in the source.
                    C2.ChangeOne(-receivedValue, fluid.type);
                }
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(fpscontroller), "DrinkFill")]
    public static class DrinkFillPatch
    {
        [HarmonyPrefix]
        public static void Prefix(
            fpscontroller __instance,
            tankscript t1,
            tankcapscript t2,
            bool _drink)
        {
            // Any of these conditions ends the pour: mouse button released, cursor unlocked,
            // target tank full or source empty; this prefix returns void, so DrinkFill itself
            // always runs.
            if (!__instance.input.lmb ||
                !__instance.M.crsrLocked ||
			    t2.Tank.F.GetAmount() >= t2.Tank.F.maxC ||
                t1.F.GetAmount() <= 0f)
            {
                PourPatch.PourStartTime = -1f;
                PourPatch.CurrentMultiplier = 1f;
            }
        }
    }
}
