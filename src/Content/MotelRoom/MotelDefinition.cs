/*
 * Describes the motel base as a chain of five upgrades, each with its prices, prerequisites,
 * construction phases and world-state effects. It also holds the ids, prices and story-stage
 * constants that the other motel files use. Create is the only method and returns a new
 * BaseDefinition on each call. The chain runs annex, back room, dock, cellar, back rent. Each
 * upgrade names earlier ones as prerequisites, and the cellar needs all three before it.
 */
using System;
using Based.Core;

namespace Based.Content.MotelRoom;

public static class MotelDefinition
{
    public const string BaseId = "donna.motelroom";
    public const string AnnexId = "donna.motel-annex";
    public const string ExpansionId = "based_motel_annex";
    /// <summary>
    /// RightsPrice fills only the annex's first price slot, which the other upgrades leave at 0;
    /// AnnexPrice fills its second.
    /// </summary>
    public const int RightsPrice = 1000;
    public const int AnnexPrice = 3000;
    public const string BackRoomId = "donna.motel-backroom";
    public const string BackRoomExpansionId = "based_motel_backroom";
    public const int BackRoomPrice = 2000;
    public const string CellarId = "donna.motel-cellar";
    public const int CellarPrice = 2500;
    public const int CellarRevealNights = 3;
    public const string BackRentId = "donna.motel-vance-rent";
    public const int BackRent = 1994;

    /// <summary>
    /// Room One story stages, in ascending order: MotelSite starts the story at StoryTalked, the
    /// back-rent payment moves it from StoryTalked to StoryPaid, and the cellar follow-up's
    /// StaffAfterStory uses StoryTold.
    /// </summary>
    public const int StoryTalked = 1;
    public const int StoryPaid = 2;
    public const int StoryTold = 3;

    /// <summary>
    /// The cellar's effect reuses the annex's world-state key ExpansionId, writing "cellar" where
    /// the annex writes "complete". The dock's id appears as a literal in two places and must stay
    /// in step.
    /// </summary>
    public static BaseDefinition Create() => new(BaseId, "motelroom", new[]
    {
        new UpgradeDefinition(AnnexId, RightsPrice, AnnexPrice, 4, Array.Empty<string>(), new ConstructionPhase[]
        {
            new("annex-clearing", 1, "clearing"), new("annex-foundation", 2, "foundation"), new("annex-walls", 3, "walls")
        }, new[] { new UpgradeEffect("world-state", ExpansionId, "complete") }, OrderDayWorldState: "felling"),
        new(BackRoomId, 0, BackRoomPrice, 4, new[] { AnnexId }, new ConstructionPhase[]
        {
            new("backroom-clearing", 1, "clearing"), new("backroom-posts", 2, "posts"), new("backroom-walls", 3, "walls")
        }, new[] { new UpgradeEffect("world-state", BackRoomExpansionId, "complete") }, OrderDayWorldState: "felling"),
        new("donna.motel-dock", 0, 1500, 1, new[] { BackRoomId }, Array.Empty<ConstructionPhase>(),
            new[] { new UpgradeEffect("world-state", "based_motel_dock", "complete") }),
        new(CellarId, 0, CellarPrice, 3, new[] { AnnexId, BackRoomId, "donna.motel-dock" }, new ConstructionPhase[]
        {
            new("cellar-dig", 1, "cellar-dig"), new("cellar-shell", 2, "cellar-shell")
        }, new[] { new UpgradeEffect("world-state", ExpansionId, "cellar") }, Hidden: true, RevealAfterSleeps: 3),
        new(BackRentId, BackRent, 0, 0, new[] { CellarId }, Array.Empty<ConstructionPhase>(), Array.Empty<UpgradeEffect>())
    });
}
