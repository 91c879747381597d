/*
 * Applies each patch class in PatchTypes through its own Harmony class processor. A class that
 * fails to find or patch its targets is logged and skipped while the rest still apply. The
 * returned count of successes feeds the load message in Plugin.Awake.
 */
using System;
using HarmonyLib;
using BelviNo.Core;

namespace BelviNo.Patches;

public static class PatchInstaller
{
    public static readonly Type[] PatchTypes =
    {
        typeof(ContainerAwakePatch),
        typeof(AugmentScopePatch),
        typeof(SuppressScopePatch),
        typeof(CountItemsPatch),
        typeof(HaveItemPatch),
        typeof(ConsumeScopePatch),
        typeof(RemoveItemPatch),
        typeof(FreshnessPatch),
        typeof(RequirementTextPatch),
    };

    public static int Apply(Harmony harmony)
    {
        int applied = 0;
        foreach (Type type in PatchTypes)
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
                applied++;
            }
            catch (Exception ex)
            {
                Log.Error($"Patch {type.Name} could not be applied ({ex.GetType().Name}: {ex.Message}). That feature is disabled; the rest of the mod keeps working.");
            }
        }
        return applied;
    }
}
