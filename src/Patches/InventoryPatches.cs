/*
 * Extends the local player's inventory with nearby containers. During requirement checks, the
 * CountItems and HaveItem postfixes add or admit nearby stock. During Player.ConsumeResources, a
 * RemoveItem prefix and postfix measure how much the inventory really lost, take the rest from
 * nearby containers and record it in Runtime.Ledger. ConsumeScopePatch opens that consume window:
 * it starts the ledger and invalidates the index before consumption, then warns about unmet
 * amounts afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BelviNo.Core;
using BelviNo.Integration;
using UnityEngine;

namespace BelviNo.Patches;

[HarmonyPatch]
internal static class CountItemsPatch
{
    static IEnumerable<MethodBase> TargetMethods()
        => Reflect.Methods(typeof(Inventory), "CountItems",
            m => Reflect.FirstParamIs<string>(m) && m.ReturnType == typeof(int));

    /// <summary>
    /// Caches, per patched overload, the position of the int quality argument, found by name once.
    /// A negative index means the overload has no such parameter, and quality -1 is passed on
    /// instead.
    /// </summary>
    static readonly Dictionary<MethodBase, int> s_qualityIndex = new();

    internal static int QualityIndex(MethodBase m)
    {
        if (!s_qualityIndex.TryGetValue(m, out int idx))
            s_qualityIndex[m] = idx = Reflect.ParamIndex(m, typeof(int), "quality", "itemQuality");
        return idx;
    }

    static void Postfix(Inventory __instance, object[] __args, MethodBase __originalMethod, ref int __result)
    {
        // Counts are inflated only inside an affordability check and never while resources are
        // being consumed, when RemoveItemPatch works from the real inventory instead.
        if (!Scope.Augmenting || Scope.Consuming) return;
        if (!Runtime.Active || !Runtime.IsLocalPlayerInventory(__instance)) return;
        if (__args[0] is not string itemName) return;
        int qIdx = QualityIndex(__originalMethod);
        int quality = qIdx >= 0 ? (int)__args[qIdx] : -1;
        __result += Runtime.CountNearby(itemName, quality);
    }
}

[HarmonyPatch]
internal static class HaveItemPatch
{
    static IEnumerable<MethodBase> TargetMethods()
        => Reflect.Methods(typeof(Inventory), "HaveItem",
            m => Reflect.FirstParamIs<string>(m) && m.ReturnType == typeof(bool));

    static void Postfix(Inventory __instance, object[] __args, ref bool __result)
    {
        // Only a false answer can change, and only to true when at least one matching item is
        // nearby; quality is not considered here.
        if (__result || !Scope.Augmenting || Scope.Consuming) return;
        if (!Runtime.Active || !Runtime.IsLocalPlayerInventory(__instance)) return;
        if (__args[0] is not string name) return;
        if (Runtime.CountNearby(name) > 0) __result = true;
    }
}

[HarmonyPatch]
internal static class ConsumeScopePatch
{
    static IEnumerable<MethodBase> TargetMethods()
        => Reflect.Methods(typeof(Player), "ConsumeResources", null);

    static void Prefix(Player __instance)
    {
        // Other players' consumption runs through the same method, so the scope, ledger and index
        // are touched only for the local player.
        if (__instance != Player.m_localPlayer) return;
        Scope.Consume++;
        Runtime.Ledger.Begin();
        Runtime.Index.Invalidate();
    }

    static Exception? Finalizer(Player __instance, Exception? __exception)
    {
        if (__instance == Player.m_localPlayer)
        {
            Scope.Exit(ref Scope.Consume);
            foreach (var s in Runtime.Ledger.Unsatisfied())
                Log.Warn($"Could only provide {s.Provided}/{s.Shortfall} of {s.Item} from nearby containers (another player may have taken them).");
        }
        return __exception;
    }
}

[HarmonyPatch]
internal static class RemoveItemPatch
{
    static IEnumerable<MethodBase> TargetMethods()
        => Reflect.Methods(typeof(Inventory), "RemoveItem",
            m => { var p = m.GetParameters(); return p.Length >= 2 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(int); });

    static readonly Dictionary<MethodBase, int> s_amountIndex = new();

    static int AmountIndex(MethodBase m)
    {
        if (!s_amountIndex.TryGetValue(m, out int idx))
        {
            idx = Reflect.ParamIndex(m, typeof(int), "amount");
            // Falls back to position 1, which the target filter guarantees is an int.
            s_amountIndex[m] = idx >= 0 ? idx : 1;
            idx = s_amountIndex[m];
        }
        return idx;
    }

    static void Prefix(Inventory __instance, object[] __args, MethodBase __originalMethod, out int __state)
    {
        // -1 marks calls this patch ignores, so the Postfix returns without doing anything for
        // them.
        __state = -1;
        if (!Scope.Consuming || !Runtime.Active || !Runtime.IsLocalPlayerInventory(__instance)) return;
        if (__args[0] is not string itemName) return;
        int qIdx = CountItemsPatch.QualityIndex(__originalMethod);
        __state = Runtime.CountInInventory(__instance, itemName, qIdx >= 0 ? (int)__args[qIdx] : -1);
    }

    static void Postfix(Inventory __instance, object[] __args, MethodBase __originalMethod, int __state)
    {
        if (__state < 0) return;
        string itemName = (string)__args[0];
        int amount = (int)__args[AmountIndex(__originalMethod)];
        int qIdx = CountItemsPatch.QualityIndex(__originalMethod);
        int quality = qIdx >= 0 ? (int)__args[qIdx] : -1;

        // Example: 10 wood needed with 6 in the inventory gives __state 6 and 0 left afterwards.
        // That is 6 removed and a shortfall of 4 to take from nearby containers, and the ledger
        // records how many of those 4 were actually pulled.
        int actuallyRemoved = __state - Runtime.CountInInventory(__instance, itemName, quality);
        int shortfall = amount - actuallyRemoved;
        if (shortfall <= 0) return;

        int pulled = Runtime.TakeNearby(itemName, shortfall, quality);
        Runtime.Ledger.Record(itemName, shortfall, pulled);
    }
}
