/*
 * Builds the Bungalow base definition: a permit upgrade and four expansions (a second storey,
 * sunroom, carport and deck), each with a price, construction phases and a world-state effect. The
 * ids and prices are public constants, so the quests, the site and the sunroom plaque read the
 * same values.
 */
using System;
using Based.Core;

namespace Based.Content.Bungalow
{
    public static class BungalowDefinition
    {
        public const string BaseId = "ray.bungalow";
        public const string PermitId = "ray.bungalow-permit";
        public const string StoreyId = "ray.bungalow-storey";
        public const string SunroomId = "ray.bungalow-sunroom";
        public const string CarportId = "ray.bungalow-carport";
        public const string DeckId = "ray.bungalow-deck";
        /// <summary>
        /// Each finished expansion sets its world-state key to "complete". BungalowPlaque polls
        /// SunroomExpansionId for that exact value and spells the same text inside its frame path,
        /// so renaming this key means editing that path too.
        /// </summary>
        public const string CarportExpansionId = "based_bungalow_carport";
        public const string DeckExpansionId = "based_bungalow_deck";
        public const string SunroomExpansionId = "based_bungalow_sunroom";
        public const string StoreyExpansionId = "based_bungalow_storey";
        /// <summary>
        /// Each price is read only in Create. The permit's price goes in the first numeric slot and
        /// each expansion's in the second, and CarportPrice equals PermitPrice at 1500.
        /// </summary>
        public const int PermitPrice = 1500;
        public const int StoreyPrice = 6000;
        public const int SunroomPrice = 4000;
        public const int CarportPrice = 1500;
        public const int DeckPrice = 2000;

        public static BaseDefinition Create()
        {
            // Every expansion lists PermitId in its string array and numbers its phases from 1
            // upward. The storey has five phases, with only its roof passing false, and it is the
            // only upgrade marked permanent. Phase ids must stay in step with the PhaseTitles keys
            // in BungalowSite.
            return new BaseDefinition(
                BaseId,
                "bungalow",
                new[]
                {
                    new UpgradeDefinition(PermitId, PermitPrice, 0, 0,
                        Array.Empty<string>(),
                        Array.Empty<ConstructionPhase>(),
                        Array.Empty<UpgradeEffect>()),
                    new UpgradeDefinition(StoreyId, 0, StoreyPrice, 6,
                        new[] { PermitId },
                        new[]
                        {
                            new ConstructionPhase("storey-floor", 1, "floor", true),
                            new ConstructionPhase("storey-frame", 2, "frame", true),
                            new ConstructionPhase("storey-walls", 3, "walls", true),
                            new ConstructionPhase("storey-rafters", 4, "rafters", true),
                            new ConstructionPhase("storey-roof", 5, "roof", false)
                        },
                        new[] { new UpgradeEffect("world-state", StoreyExpansionId, "complete") },
                        permanent: true),
                    new UpgradeDefinition(SunroomId, 0, SunroomPrice, 3,
                        new[] { PermitId },
                        new[]
                        {
                            new ConstructionPhase("sunroom-base", 1, "base", false),
                            new ConstructionPhase("sunroom-glass", 2, "glass", false)
                        },
                        new[] { new UpgradeEffect("world-state", SunroomExpansionId, "complete") }),
                    new UpgradeDefinition(CarportId, 0, CarportPrice, 2,
                        new[] { PermitId },
                        new[] { new ConstructionPhase("carport-posts", 1, "posts", false) },
                        new[] { new UpgradeEffect("world-state", CarportExpansionId, "complete") }),
                    new UpgradeDefinition(DeckId, 0, DeckPrice, 2,
                        new[] { PermitId },
                        new[] { new ConstructionPhase("deck-stilts", 1, "stilts", false) },
                        new[] { new UpgradeEffect("world-state", DeckExpansionId, "complete") })
                });
        }
    }
}
