/*
 * Two Harmony postfixes dress the building ghost of any item that ProjectFolder maps to a site.
 * When the surface ghost is created, the ghost is dressed as held. On every late update of that
 * build, the child named Based_ProjectFolder is shown only while the position is valid, and
 * SwitchHeld gets the same flag. Failures are logged as warnings and are not thrown into the
 * game's build code.
 */
using System;
using Based.Core;
using Based.Content;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.Runtime;

[HarmonyPatch(typeof(BuildStart_Surface), nameof(BuildStart_Surface.CreateGhostModel))]
internal static class DressFolderGhost
{
    private static void Postfix(BuildableItemDefinition itemDefinition, SurfaceItem __result)
    {
        SiteDefinition? site = ProjectFolder.SiteOf(itemDefinition?.ID);
        // SiteOf gets a null-propagated ID, so a missing definition and an item without a site
        // both return here.
        if (__result == null || site == null)
        {
            return;
        }

        try
        {
            ProjectFolder.Dress(site, __result, held: true);
        }
        catch (Exception ex)
        {
            Mod.Warn($"Dressing the project folder ghost failed: {ex}");
        }
    }
}

[HarmonyPatch(typeof(BuildUpdate_Surface), nameof(BuildUpdate_Surface.LateUpdate))]
internal static class SwitchFolderGhostAndHand
{
    private static void Postfix(BuildUpdate_Surface __instance)
    {
        if (ProjectFolder.SiteOf(__instance.ItemInstance?.ID) == null)
        {
            return;
        }
        try
        {
            GameObject ghost = __instance.GhostModel;
            Transform? projector = ghost == null ? null : ghost.transform.Find("Based_ProjectFolder");
            // SetActive is called only when the child's state differs from validPosition.
            if (projector != null && projector.gameObject.activeSelf != __instance.validPosition)
            {
                projector.gameObject.SetActive(__instance.validPosition);
            }
            ProjectFolder.SwitchHeld(__instance.validPosition);
        }
        catch (Exception ex)
        {
            Mod.Warn($"Switching the project folder between ghost and hand failed: {ex}");
        }
    }
}
