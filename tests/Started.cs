using Il2CppScheduleOne;
using Il2CppScheduleOne.Dialogue;
using MelonLoader;
using MelonLoader.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Based.Tests;

/// <summary>
/// The program as the loader starts it, once for all tests: the game's world loaded, a start
/// without the required mods (its notices recorded), then the start with them.
/// </summary>
public sealed class Started
{
    public readonly List<string> NoticeChoices = new();
    public readonly Mod Mod;

    public Started()
    {
        // A player's own chatter packs, one of them broken, in the user-data folder the loader names.
        MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "Based-Tests-" + Guid.NewGuid().ToString("N"));
        string packs = Path.Combine(MelonEnvironment.UserDataDirectory, "Based", "Chatter");
        Directory.CreateDirectory(packs);
        File.WriteAllText(Path.Combine(packs, "mine.json"), "{\"lines\":[{\"key\":\"mine.hello\",\"on\":[\"look\"],\"text\":\"Howdy.\"}]}");
        File.WriteAllText(Path.Combine(packs, "broken.json"), "{\"lines\":[");
        GameWorld.Load(host: true);
        var off = new Mod();
        MelonBase.RegisteredMelons.Add(off);
        off.HarmonyInstance.PatchAll(typeof(Mod).Assembly);
        off.OnInitializeMelon();
        off.OnSceneWasLoaded(1, "Main");
        Frames(3);
        foreach (var npc in S1API.Entities.NPC.All)
            foreach (var choice in npc.gameObject.GetComponent<DialogueController>()?.Choices ?? new())
                NoticeChoices.Add(npc.ID + ": " + choice.ChoiceText);
        MelonBase.RegisteredMelons.Remove(off);

        foreach (string name in new[] { "S1API", "MapExpansions" })
            MelonBase.RegisteredMelons.Add(new LoadedMod { Info = new MelonBase.MelonInfo { Name = name, Version = "1.2.0" } });
        Mod = new Mod();
        MelonBase.RegisteredMelons.Add(Mod);
        Mod.OnInitializeMelon();
        Mod.OnSceneWasLoaded(1, "Main");
        S1API.Saveables.Saves.Load();
        Frames(3);
    }

    /// <summary>Back to the menu and into a new game: the session starts from a fresh engine.</summary>
    public void Fresh()
    {
        Mod.OnSceneWasLoaded(0, "Menu");
        Mod.OnSceneWasLoaded(1, "Main");
        S1API.Saveables.Saves.Load();
        Frames(2);
    }

    internal static Content.SiteDefinition Site(string baseId) => Mod.Sites.First(s => s.Base.Id == baseId);

    /// <summary>The player owns the property, has the cash and orders the build: rights first where they cost.</summary>
    internal static void Order(Content.SiteDefinition site, string upgradeId, string property, float cash = 100000)
    {
        GameWorld.Own(property);
        S1API.Money.Money.ChangeCashBalance(cash - S1API.Money.Money.GetCashBalance());
        if (site.UpgradeOf(upgradeId).RightsPrice > 0) Assert.Equal("", Mod.Purchase(site, upgradeId, Core.PurchaseKind.Rights));
        if (!site.UpgradeOf(upgradeId).IsPermit) Assert.Equal("", Mod.Purchase(site, upgradeId, Core.PurchaseKind.Construction));
    }

    /// <summary>The player sleeps through that many nights.</summary>
    public void Nights(int count)
    {
        for (int night = 0; night < count; night++) { S1API.GameTime.TimeManager.Sleep(); Frames(2); }
    }

    /// <summary>A storm all day, and the clock at that time.</summary>
    internal static void RainAt(int time)
    {
        var weather = new UnityEngine.GameObject("Environment").AddComponent<Il2CppScheduleOne.DevUtilities.EnvironmentManager>();
        weather._currentWeatherSequence = new Il2CppScheduleOne.DevUtilities.WeatherSequence { Id = "storm" };
        weather._currentWeatherSequence.WeatherProfiles.Add(new Il2CppScheduleOne.DevUtilities.WeatherSequenceEntry { ActiveTime = 1440 });
        weather._currentWeatherSequence.WeatherProfiles[0].Profile.RainSettings.IsActive = true;
        Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.DevUtilities.EnvironmentManager>.Instance = weather;
        Il2CppScheduleOne.GameTime.TimeManager.Instance.CurrentTime = time;
    }

    /// <summary>No weather, and the clock back at 07:00.</summary>
    internal static void Dry()
    {
        Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.DevUtilities.EnvironmentManager>.Instance = null;
        Il2CppScheduleOne.GameTime.TimeManager.Instance.CurrentTime = 700;
    }

    /// <summary>A save in which these builds of the site stand finished, as the host restores it.</summary>
    internal static void Finished(Content.SiteDefinition site, params string[] upgradeIds)
    {
        var state = Mod.Engine.ExportState();
        state.LastSleepCycle = Math.Max(state.LastSleepCycle, 10);
        foreach (var built in state.Upgrades.Where(u => u.BaseId == site.Base.Id && upgradeIds.Contains(u.UpgradeId)))
        {
            var definition = site.UpgradeOf(built.UpgradeId);
            built.Stage = Core.UpgradeStage.Complete;
            built.CompletedCycles = definition.ConstructionCycles;
            built.RightsPaid = definition.RightsPrice;
            built.ConstructionPaid = definition.ConstructionPrice;
            built.Discovered = true;
            built.LastSleepCycle = 5;
        }
        state.Revision++;
        Mod.Restore(state);
    }

    /// <summary>Runs frames of half a second, as the game would.</summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            UnityEngine.Time.Step(0.5f);
            foreach (var melon in MelonBase.RegisteredMelons.OfType<MelonMod>()) { melon.OnUpdate(); melon.OnLateUpdate(); }
            MelonCoroutines.Tick();
        }
    }

    private sealed class LoadedMod : MelonMod { }
}

[CollectionDefinition("started")]
public sealed class StartedCollection : ICollectionFixture<Started> { }
