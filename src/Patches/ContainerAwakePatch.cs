/*
 * Hands each container to ContainerRegistry.Register right after its Awake method finishes, so the
 * registry fills as the game creates containers.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BelviNo.Core;
using BelviNo.Integration;

namespace BelviNo.Patches;

[HarmonyPatch]
internal static class ContainerAwakePatch
{
    static IEnumerable<MethodBase> TargetMethods()
        => Reflect.Methods(typeof(Container), "Awake", null);

    static void Postfix(Container __instance) => ContainerRegistry.Register(__instance);
}
