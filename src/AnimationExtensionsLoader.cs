/*
 * Harmony patches on KittenRenderable pass three of the game's animation steps (locomotion update,
 * MMU body asset, grounded clip choice) to AnimationExtensions, each only while
 * GameMembers.AnimationOk holds. The locomotion update gets both a Prefix and a Postfix, so
 * BeforeUpdate and AfterUpdate bracket the game's own work.
 */
using KSA;
using HarmonyLib;
using RenderCore;
using RenderCore.Animation;
using Brutal.Numerics;
using System.Runtime.CompilerServices;

namespace CharacterManager
{
  [HarmonyPatch(typeof(KittenRenderable), "UpdateLocomotionAnimationState")]
  static class AnimationExtensionsUpdate
  {
    static void Prefix(KittenRenderable __instance, float simDt, ref LocomotionState locomotionState, ref KittenAnimInputs animInputs)
    {
      if (GameMembers.AnimationOk)
        AnimationExtensions.BeforeUpdate(__instance, simDt, in locomotionState, animInputs.RcsEnabled);
    }

    static void Postfix(KittenRenderable __instance)
    {
      if (GameMembers.AnimationOk)
        AnimationExtensions.AfterUpdate(__instance);
    }
  }

  [HarmonyPatch(typeof(KittenRenderable), "UpdateMmuBodyAnimationAsset")]
  static class AnimationExtensionsMmu
  {
    static void Postfix(KittenRenderable __instance)
    {
      if (GameMembers.AnimationOk)
        AnimationExtensions.AfterMmu(__instance);
    }
  }

  [HarmonyPatch(typeof(KittenRenderable), "UpdateGroundedClipSelection")]
  static class AnimationExtensionsIdle
  {
    static bool Prefix(KittenRenderable __instance, AnimatedRenderable model, ref LocomotionState locomotionState, ref KittenAnimInputs animInputs)
    {
      // A Harmony prefix returning false skips the original, so the game picks the grounded clip
      // itself when the gate is off or Ground returns true.
      return !GameMembers.AnimationOk || AnimationExtensions.Ground(__instance, model, locomotionState.GroundSpeed, animInputs.RcsEnabled);
    }
  }
}
