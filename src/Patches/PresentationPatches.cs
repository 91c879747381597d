/*
 * Adds two hooks on the crafting and building flow. FreshnessPatch invalidates Runtime.Index right
 * before crafting or placing a piece. RequirementTextPatch rewrites each requirement slot's amount
 * label to available/required, where available is the local inventory count plus
 * Runtime.CountNearby. It caches parameter positions and text properties, so the per-frame work is
 * mostly lookups.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BelviNo.Core;
using BelviNo.Integration;
using UnityEngine;

namespace BelviNo.Patches;

/// <summary>Rescan nearby containers right before crafting or placing a piece,
/// so the counts used while consuming resources are fresh.</summary>
[HarmonyPatch]
internal static class FreshnessPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        var list = new List<MethodBase>();
        list.AddRange(Reflect.Methods(typeof(InventoryGui), "DoCrafting", null));

        // TryPlacePiece / PlacePiece exist (sometimes overloaded) on Player.
        foreach (string name in new[] { "TryPlacePiece", "PlacePiece" })
        foreach (var m in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            // Matches by name only, so every declared instance overload of either method is
            // patched, public or not.
            if (m.Name == name) list.Add(m);
        }
        return list;
    }

    static void Prefix() => Runtime.Index.Invalidate();
}

/// <summary>Show "available/required" on requirement slots.
/// Cached reflection: runs on every craft-panel refresh frame.</summary>
[HarmonyPatch]
internal static class RequirementTextPatch
{
    static IEnumerable<MethodBase> TargetMethods()
        => Reflect.Methods(typeof(InventoryGui), "SetupRequirement", null);

    static readonly Dictionary<Type, PropertyInfo?> s_textProps = new();

    static void Postfix(object[] __args, MethodBase __originalMethod)
    {
        try
        {
            if (!Runtime.Settings.ShowAvailableInUi || !Runtime.Active) return;

            // Version-specific signature assumptions: resolve lazily, fail open.
            if (s_transformIdx == -2)
            {
                s_transformIdx = Reflect.ParamIndexOfType(__originalMethod, typeof(Transform));
                s_reqIdx = Reflect.ParamIndexOfType(__originalMethod, typeof(Piece.Requirement));
                s_qualityIdx = Reflect.ParamIndex(__originalMethod, typeof(int), "quality", "qualityLevel");
            }
            // The positions stay negative when the signature has no Transform or Requirement
            // parameter, and the label is then left as the game set it.
            if (s_transformIdx < 0 || s_reqIdx < 0) return;

            var elementRoot = __args[s_transformIdx] as Transform;
            var req = __args[s_reqIdx] as Piece.Requirement;
            string? prefabName = req?.m_resItem?.m_itemData?.m_shared?.m_name;
            if (elementRoot == null || prefabName == null) return;

            int fromNearby = Runtime.CountNearby(prefabName);
            // Slots whose item has nothing nearby keep the game's own text.
            if (fromNearby <= 0) return;

            var amountTransform = elementRoot.Find("res_amount");
            if (amountTransform == null) return;

            // Text property lookup cached per component type.
            var comp = FindTextComponent(amountTransform.gameObject, out var prop);
            if (comp == null) return;

            if (prop!.GetValue(comp, null) is not string current) return;
            // A slash means the text is already in available/required form, so it is not prefixed
            // a second time. Example: 3 in the inventory, 5 nearby and text 10 becomes 8/10.
            if (string.IsNullOrEmpty(current) || current.IndexOf('/') >= 0) return;

            var player = Player.m_localPlayer!;
            int available = Runtime.CountInInventory(player.GetInventory(), prefabName) + fromNearby;
            prop.SetValue(comp, $"{available}/{current}", null);
        }
        catch (Exception ex)
        {
            // A failure here only costs the label change and is logged at debug level, so the
            // crafting panel keeps working.
            Log.Debug("RequirementTextPatch: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first component whose type name contains Text and which has a writable string
    /// text property. Lookups are cached per type, with misses stored as null, so reflection runs
    /// once per component type.
    /// </summary>
    static Component? FindTextComponent(GameObject go, out PropertyInfo? prop)
    {
        foreach (var c in go.GetComponents<Component>())
        {
            if (c == null) continue;
            var type = c.GetType();
            if (!s_textProps.TryGetValue(type, out prop))
            {
                prop = type.Name.IndexOf("Text", StringComparison.Ordinal) >= 0 ? type.GetProperty("text", typeof(string)) : null;
                s_textProps[type] = prop;
            }
            if (prop != null && prop.CanWrite) return c;
        }
        prop = null;
        return null;
    }

    // Written by the first Postfix run. -2 = not resolved yet.
    static int s_transformIdx = -2, s_reqIdx = -2, s_qualityIdx = -2;
}
