// The loader's part of a start: the game's world is loaded, the mods the loader found are
// registered, the real Mod is created and its patches applied as MelonLoader does, then its hooks
// run: initialisation, the Main scene and a few frames. The log is printed as it goes.
// "dotnet run --project example -- --without-mods" starts it without S1API and MapExpansions.
using Based;
using Il2CppScheduleOne;
using MelonLoader;

bool withMods = !args.Contains("--without-mods");
GameWorld.Load(host: true);
if (withMods)
{
    foreach (string name in new[] { "S1API", "MapExpansions" })
        MelonBase.RegisteredMelons.Add(new LoadedMod { Info = new MelonBase.MelonInfo { Name = name, Version = "1.0.0" } });
}

var mod = new Mod();
MelonBase.RegisteredMelons.Add(mod);
mod.HarmonyInstance.PatchAll(typeof(Mod).Assembly);
mod.OnInitializeMelon();
mod.OnSceneWasLoaded(1, "Main");
for (int frame = 0; frame < 5; frame++)
{
    UnityEngine.Time.Step(0.5f);
    mod.OnUpdate();
    mod.OnLateUpdate();
    MelonCoroutines.Tick();
}
Console.WriteLine($"{MelonLogger.Log.Count} log lines; required mods {(withMods ? "present" : "absent")}.");

/// <summary>Another mod the loader found, known to Based only by its name.</summary>
internal sealed class LoadedMod : MelonMod { }
