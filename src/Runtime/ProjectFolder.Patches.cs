using System;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Product;

namespace Based.Runtime;

[HarmonyPatch(typeof(ProductManager), "Start")]
internal static class RegisterProjectFolder
{
    private static void Prefix()
    {
        try
        {
            // Prefix runs before ProductManager.Start, so the folder is registered before the
            // catalogue starts.
            ProjectFolder.Register();
        }
        catch (Exception ex)
        {
            // Catching here lets Start still run; an exception escaping the prefix would break
            // catalogue startup.
            MelonLogger.Error("[Based] Registering the project folder failed: " + ex);
        }
    }
}
