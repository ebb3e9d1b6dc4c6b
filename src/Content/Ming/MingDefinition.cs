/*
 * Holds the ids and prices of the sweatshop build and assembles them into one base definition with
 * two upgrades. The first upgrade runs through three ordered phases and sets the upper expansion's
 * "complete" world state. The second has no phases, names the first upgrade's id in the string
 * array that the first leaves empty, and sets the dock expansion's "complete" state.
 */
using Based.Core;
using Based.Content;
using System;

namespace Based.Content.Ming;

public static class MingDefinition
{
    public const string BaseId = "ming.sweatshop";
    public const string UpgradeId = "ming.restaurant-wing";
    public const string ExpansionId = "based_ming_upper";
    public const string DockUpgradeId = "ming.loading-dock";
    public const string DockExpansionId = "based_ming_dock";
    public const int RightsPrice = 1_000;
    public const int ConstructionPrice = 3_000;
    public const int DockPrice = 1_500;

    /// <summary>
    /// Both defaults are the constants above, and an override changes only the first upgrade; the
    /// dock upgrade always uses 0 and DockPrice in the same two slots.
    /// </summary>
    public static BaseDefinition Create(int rightsPrice = RightsPrice, int constructionPrice = ConstructionPrice) => new(
        BaseId, "sweatshop",
        new[]
        {
            new UpgradeDefinition(
                UpgradeId, rightsPrice, constructionPrice, 4, Array.Empty<string>(),
                new ConstructionPhase[]
                {
                    new("breakthrough", 1, "breakthrough"),
                    new("frame", 2, "frame"),
                    new("roof", 3, "roof"),
                },
                new[] { new UpgradeEffect("world-state", ExpansionId, "complete") }),
            new UpgradeDefinition(
                DockUpgradeId, 0, DockPrice, 1, new[] { UpgradeId },
                Array.Empty<ConstructionPhase>(),
                new[] { new UpgradeEffect("world-state", DockExpansionId, "complete") }),
        });
}
