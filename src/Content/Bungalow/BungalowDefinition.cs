/*
 * Builds the bungalow base: a permit that builds nothing and four add-ons. Each add-on has its own
 * construction phases and one world-state effect that sets its map expansion to "complete". Other
 * code shares these constants. BungalowSite uses the upgrade ids for follow-ups, the quest classes
 * return BaseId and their upgrade id, and BungalowPlaque reads the sunroom state through
 * SunroomExpansionId.
 */
using System;
using Based.Core;

namespace Based.Content.Bungalow
{
    public static class BungalowDefinition
    {
        // Permit first; every other upgrade requires only the permit.
        public const string BaseId = "ray.bungalow";
        /// <summary>
        /// The only prerequisite listed by each of the four add-ons; the permit itself lists none.
        /// </summary>
        public const string PermitId = "ray.bungalow-permit";
        public const string StoreyId = "ray.bungalow-storey";
        public const string SunroomId = "ray.bungalow-sunroom";
        public const string CarportId = "ray.bungalow-carport";
        public const string DeckId = "ray.bungalow-deck";

        /// <summary>
        /// Values for the world-state effects below. BungalowPlaque also checks the sunroom value
        /// for "complete", and its frame path starts with MapExpansions. followed by this id.
        /// </summary>
        public const string CarportExpansionId = "based_bungalow_carport";
        public const string DeckExpansionId = "based_bungalow_deck";
        public const string SunroomExpansionId = "based_bungalow_sunroom";
        public const string StoreyExpansionId = "based_bungalow_storey";

        /// <summary>
        /// The permit puts its price in the second UpgradeDefinition argument with 0 in the third.
        /// Each add-on has 0 in the second and its price in the third.
        /// </summary>
        public const int PermitPrice = 1_500;
        public const int StoreyPrice = 6_000;
        public const int SunroomPrice = 4_000;
        public const int CarportPrice = 1_500;
        public const int DeckPrice = 2_000;

        /// <summary>
        /// Returns a new definition on each call, with upgrades in the order permit, storey,
        /// sunroom, carport, deck. The phase ids are the keys of BungalowSite's PhaseTitles, so a
        /// renamed phase needs its title entry renamed too. Only the storey passes true as the
        /// eighth argument and in the last argument of its first four phases.
        /// </summary>
        public static BaseDefinition Create() => new(
            BaseId,
            "bungalow",
            new[]
            {
                // Unlocks the premises; nothing is built here.
                new UpgradeDefinition(
                    PermitId,
                    PermitPrice,
                    0,
                    0,
                    Array.Empty<string>(),
                    Array.Empty<ConstructionPhase>(),
                    Array.Empty<UpgradeEffect>(),
                    false,
                    null,
                    false,
                    0),

                new UpgradeDefinition(
                    StoreyId,
                    0,
                    StoreyPrice,
                    6,
                    new[] { PermitId },
                    new ConstructionPhase[]
                    {
                        new("storey-floor", 1, "floor", true),
                        new("storey-frame", 2, "frame", true),
                        new("storey-walls", 3, "walls", true),
                        new("storey-rafters", 4, "rafters", true),
                        new("storey-roof", 5, "roof", false),
                    },
                    new UpgradeEffect[]
                    {
                        new("world-state", StoreyExpansionId, "complete"),
                    },
                    true,
                    null,
                    false,
                    0),

                new UpgradeDefinition(
                    SunroomId,
                    0,
                    SunroomPrice,
                    3,
                    new[] { PermitId },
                    new ConstructionPhase[]
                    {
                        new("sunroom-base", 1, "base", false),
                        new("sunroom-glass", 2, "glass", false),
                    },
                    new UpgradeEffect[]
                    {
                        new("world-state", SunroomExpansionId, "complete"),
                    },
                    false,
                    null,
                    false,
                    0),

                new UpgradeDefinition(
                    CarportId,
                    0,
                    CarportPrice,
                    2,
                    new[] { PermitId },
                    new ConstructionPhase[]
                    {
                        new("carport-posts", 1, "posts", false),
                    },
                    new UpgradeEffect[]
                    {
                        new("world-state", CarportExpansionId, "complete"),
                    },
                    false,
                    null,
                    false,
                    0),

                new UpgradeDefinition(
                    DeckId,
                    0,
                    DeckPrice,
                    2,
                    new[] { PermitId },
                    new ConstructionPhase[]
                    {
                        new("deck-stilts", 1, "stilts", false),
                    },
                    new UpgradeEffect[]
                    {
                        new("world-state", DeckExpansionId, "complete"),
                    },
                    false,
                    null,
                    false,
                    0),
            });
    }
}
