/*
 * Harmony hooks that tie the project folder into the game: the folder is registered just before
 * ProductManager.Start, and after a surface item initializes, an item whose ID resolves to a site
 * is dressed as that folder. Errors in either hook are caught and logged, so the game's own method
 * still runs or completes.
 */
using System;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Product;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.ItemFramework;

namespace Based.Runtime;

[HarmonyPatch(typeof(ProductManager), "Start")]
internal static class RegisterProjectFolder
{
    private static void Prefix()
    {
        try
        {
            ProjectFolder.Register();
        }
        catch (Exception ex)
        {
            MelonLogger.Error("[Based] Registering the project folder failed: " + ex);
        }
    }
}

/// <summary>
/// Dresses a surface item as a project folder when it is initialized from a folder item.
/// </summary>
[HarmonyPatch(typeof(SurfaceItem), nameof(SurfaceItem.InitializeSurfaceItem))]
internal static class DressHungFolder
{
    private static void Postfix(SurfaceItem __instance, ItemInstance instance)
    {
        Based.Content.SiteDefinition site = ProjectFolder.SiteOf(instance?.ID);
        // With no site for this item's ID, the surface item is left undressed.
        if (site == null)
        {
            return;
        }

        try
        {
            ProjectFolder.Dress(site, __instance, false);
        }
        catch (Exception exception)
        {
            Mod.Warn("Dressing a hung project folder failed: " + exception);
        }
    }
}
