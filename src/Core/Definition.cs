using WelteNia;

namespace Based.Core;

// A base on a property and the upgrades it can get.
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
public sealed record BaseDefinition(
    string Id,
    string PropertyId,
    IReadOnlyList<UpgradeDefinition> Upgrades);

/// <summary>
/// Rights and cash are separate prices; prerequisites name other upgrade Ids.
/// </summary>
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
public sealed record UpgradeDefinition(
    string Id,
    // Price in building rights.
    int RightsPrice,
    // Construction: a cash price and a number of cycles.
    int ConstructionPrice,
    int ConstructionCycles,
    IReadOnlyList<string> Prerequisites,
    IReadOnlyList<ConstructionPhase> Phases,
    IReadOnlyList<UpgradeEffect> Effects);

// A world state of the construction, reached after a number of sleep cycles.
[SourceNotice("Based by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://source.example/based. License: https://source.example/based/LICENSE.md.")]
public sealed record ConstructionPhase(
    string Id,
    int AfterSleepCycles,
    string WorldStateId);
