/*
 * Marks two call scopes with counters in Scope. The requirement checks and the requirement-slot
 * setup raise Scope.Augment, and recipe-list updates raise Scope.Suppress. Each Prefix increments
 * its counter on entry and each Finalizer passes it to Scope.Exit, so nested or overlapping
 * targets keep a depth rather than a flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BelviNo.Core;
using BelviNo.Integration;
using UnityEngine;

namespace BelviNo.Patches;

// ---- scope tracking: which calls belong to "check if I can afford X" ----

[HarmonyPatch]
internal static class AugmentScopePatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var m in Reflect.Methods(typeof(Player), "HaveRequirements", null)) yield return m;
        foreach (var m in Reflect.Methods(typeof(Player), "HaveRequirementItems", null)) yield return m;
        foreach (var m in Reflect.Methods(typeof(InventoryGui), "SetupRequirement", null)) yield return m;
    }

    static void Prefix() => Scope.Augment++;

    /// <summary>
    /// Harmony runs a Finalizer even when the original throws, so the scope is still exited;
    /// returning __exception rethrows it unchanged.
    /// </summary>
    static Exception? Finalizer(Exception? __exception)
    {
        Scope.Exit(ref Scope.Augment);
        return __exception;
    }
}

[HarmonyPatch]
internal static class SuppressScopePatch
{
    static IEnumerable<MethodBase> TargetMethods()
        => Reflect.Methods(typeof(Player), "UpdateKnownRecipesList", null);

    static void Prefix() => Scope.Suppress++;

    static Exception? Finalizer(Exception? __exception)
    {
        Scope.Exit(ref Scope.Suppress);
        return __exception;
    }
}
