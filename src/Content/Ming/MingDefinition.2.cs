using Based.Core;

namespace Based.Content.Ming;

/// <summary>
/// The Sweatshop's base and its builds.
/// </summary>
public static class MingDefinition
{
    public const string BaseId = "ming.sweatshop";
    public const string UpgradeId = "ming.restaurant-wing";

    /// <summary>
    /// The world mod's id for the expansion.
    /// </summary>
    public const string ExpansionId = "based_ming_upper";
    /// <summary>
    /// Its effect targets DockExpansionId, which MingDock registers as its own expansion id.
    /// </summary>
    public const string DockUpgradeId = "ming.loading-dock";
    public const string DockExpansionId = "based_ming_dock";

    /// <summary>
    /// Used as the defaults in Create; the dock has no rights price of its own.
    /// </summary>
    public const int RightsPrice = 1000;
    public const int ConstructionPrice = 3000;
    public const int DockPrice = 1500;

    /// <summary>
    /// The builds. Rights price and the construction price live here, once.
    /// The loading dock needs the building first and has no phases.
    /// </summary>
    public static BaseDefinition Create(
        int rightsPrice = RightsPrice,
        int constructionPrice = ConstructionPrice) =>
        new(
            BaseId,
            "sweatshop",
            new[]
            {
                new UpgradeDefinition(
                    UpgradeId,
                    rightsPrice,
                    constructionPrice,
                    4,
                    Array.Empty<string>(),
                    new[]
                    {
                        new ConstructionPhase("breakthrough", 1, "breakthrough"),
                        new ConstructionPhase("frame", 2, "frame"),
                        new ConstructionPhase("roof", 3, "roof"),
                    },
                    new[] { new UpgradeEffect("world-state", ExpansionId, "complete") }),
                new UpgradeDefinition(
                    DockUpgradeId,
                    0,
                    DockPrice,
                    1,
                    new[] { UpgradeId },
                    Array.Empty<ConstructionPhase>(),
                    new[] { new UpgradeEffect("world-state", DockExpansionId, "complete") }),
            });
}
