/*
 * Two Harmony postfixes dress the build preview of any item that ProjectFolder.SiteOf maps to a
 * site. When the game creates the surface ghost model, the first hands it to ProjectFolder.Dress.
 * On each LateUpdate of the surface build, the second shows the ghost's "Based_ProjectFolder"
 * child only while the position is valid, and passes the same flag to ProjectFolder.SwitchHeld.
 * Both catch their own exceptions and only warn, so the game's build code never sees them.
 */
using HarmonyLib;
using WelteNia;

namespace Based.Runtime;

using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;

// The build preview of the project folder is dressed like the folder itself.
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
[HarmonyPatch(typeof(BuildStart_Surface), nameof(BuildStart_Surface.CreateGhostModel))]
internal static class DressFolderGhost
{
    private static void Postfix(BuildableItemDefinition itemDefinition, SurfaceItem __result)
    {
        var site = ProjectFolder.SiteOf(itemDefinition?.ID);
        // A null result, or an item with no site, leaves the game's ghost as it is.
        if (__result == null || site is null) return;
        try
        {
            ProjectFolder.Dress(site, __result, true);
        }
        catch (Exception e)
        {
            // The exception stops here, so the build goes on with the undressed ghost.
            Mod.Warn("Dressing the project folder ghost failed: " + e);
        }
    }
}

// In a valid position the ghost shows the folder, otherwise the held copy does.
[HarmonyPatch(typeof(BuildUpdate_Surface), nameof(BuildUpdate_Surface.LateUpdate))]
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
internal static class SwitchFolderGhostAndHand
{
    private static void Postfix(BuildUpdate_Surface __instance)
    {
        if (ProjectFolder.SiteOf(__instance.ItemInstance?.ID) is null) return;
        try
        {
            var ghost = __instance.GhostModel;
            // The child is looked up by name. Without a ghost or that child, the toggle is
            // skipped, but the held copy is still switched.
            var meshHolder = ghost == null ? null : ghost.transform.Find("Based_ProjectFolder");
            // This runs every frame, so SetActive is called only when the state actually differs.
            if (meshHolder != null && meshHolder.gameObject.activeSelf != __instance.validPosition)
                meshHolder.gameObject.SetActive(__instance.validPosition);
            ProjectFolder.SwitchHeld(__instance.validPosition);
        }
        catch (Exception e)
        {
            Mod.Warn("Switching the project folder between ghost and hand failed: " + e);
        }
    }
}
