/*
 * Builds the Storage Unit's upgrade chain as five upgrades, each after the permit requiring the
 * one before it: permit, loft, east, south, bay. The loft, east and south upgrades name
 * construction phases whose keys match the station table in StorageCrew. Each upgrade after the
 * permit ends by setting a world state on ExpansionId, or for the bay on BayExpansionId. The
 * permit passes its price in a different argument position from the other four.
 */
using Based.Core;

namespace Based.Content.StorageUnit;

/// <summary>Source of truth for the Storage Unit upgrade chain.</summary>
public static class StorageDefinition
{
    /// <summary>
    /// Every upgrade id is BaseId with a suffix, so LoftId is BaseId followed by "-loft".
    /// </summary>
    public const string BaseId = "ray.storageunit";
    public const string PermitId = BaseId + "-permit";
    public const string LoftId = BaseId + "-loft";
    public const string EastId = BaseId + "-east";
    public const string SouthId = BaseId + "-south";
    public const string BayId = BaseId + "-bay";
    /// <summary>
    /// These are the expansion ids that the upgrade effects set world states on.
    /// </summary>
    public const string ExpansionId = "based_storage_upper";
    public const string BayExpansionId = "based_storage_bay";
    /// <summary>
    /// Each price is handed to its matching UpgradeDefinition in StorageDefinition.Create.
    /// </summary>
    public const int PermitPrice = 1_000;
    public const int LoftPrice = 4_000;
    public const int EastPrice = 4_000;
    public const int SouthPrice = 2_000;
    public const int BayPrice = 1_500;

    /// <summary>Creates the Storage Unit definition.</summary>
    public static BaseDefinition Create() => new(
        BaseId,
        "storageunit",
        new[]
        {
            new UpgradeDefinition(PermitId, PermitPrice, 0, 0, System.Array.Empty<string>(), System.Array.Empty<ConstructionPhase>(), System.Array.Empty<UpgradeEffect>()),
            new UpgradeDefinition(LoftId, 0, LoftPrice, 3, new[] { PermitId },
                new[]
                {
                    new ConstructionPhase("loft-stair", 1, "a-stair"),
                    new ConstructionPhase("loft-door", 2, "a-door"),
                },
                new UpgradeEffect[] { new("world-state", ExpansionId, "a-complete") }),
            new UpgradeDefinition(EastId, 0, EastPrice, 2, new[] { LoftId }, new ConstructionPhase[] { new("east-open", 1, "b-open") }, new UpgradeEffect[] { new("world-state", ExpansionId, "b-complete") }),
            new UpgradeDefinition(SouthId, 0, SouthPrice, 2, new[] { EastId }, new ConstructionPhase[] { new("south-open", 1, "c-open") }, new UpgradeEffect[] { new("world-state", ExpansionId, "c-complete") }),
            new UpgradeDefinition(BayId, 0, BayPrice, 1, new[] { SouthId }, System.Array.Empty<ConstructionPhase>(), new UpgradeEffect[] { new("world-state", BayExpansionId, "complete") }),
        });
}
