/*
 * Assembles the bungalow's SiteDefinition from several parts. These are the base from
 * BungalowDefinition with the permit as its UpgradeId, the vendor and plan-board ids, a floor
 * plan, five staff places, a hook that registers the four world expansions, the crew, and one
 * follow-up per add-on. Each follow-up pairs an add-on upgrade id with its quest class, order
 * text, optional extra staff, a Floor value, and a plan marking rooms as Existing or New.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Based.Content.Bungalow
{
    // The complete Bungalow product: the vendor, the plan, the crew and the
    // follow-up orders.
    internal static class BungalowSite
    {
        /// <summary>
        /// Also passed as VendorContainerId in Create.
        /// </summary>
        internal const string VendorContainerId = "based_bungalow_plan";

        /// <summary>
        /// Returns a new definition on each call. PhaseTitles covers all nine phase ids from
        /// BungalowDefinition. In each StaffPlace the second point is the first moved +5 on x, e.g.
        /// (-170, -3.95, 108.2) to (-165, -3.95, 108.2).
        /// </summary>
        public static SiteDefinition Create() => new()
        {
            Base = BungalowDefinition.Create(),
            UpgradeId = BungalowDefinition.PermitId,
            Menu = true,
            PropertyName = "Bungalow",
            VendorNpcId = "ray_hoffman",
            VendorContainerId = VendorContainerId,
            VendorLine = "Sure thing. Here's what the lot allows.",
            Title = "Expansion: Bungalow",
            FolderItemId = "based_bungalow_folder",
            BoardSurfaceId = "based-bungalow-plan-board",
            BuyFirst = "Buy the Bungalow first.",
            QuestMarker = new Vector3(-170f, -3.70f, 115.50f),
            // The raw phase ids the bungalow upgrades define.
            PhaseTitles = new Dictionary<string, string>
            {
                ["storey-floor"] = "Floor",
                ["storey-frame"] = "Frame",
                ["storey-walls"] = "Walls",
                ["storey-rafters"] = "Rafters",
                ["storey-roof"] = "Roof and interior",
                ["carport-posts"] = "Posts",
                ["sunroom-base"] = "Foundation",
                ["sunroom-glass"] = "Frames",
                ["deck-stilts"] = "Stilts",
            },
            Plan = new[]
            {
                new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f),
                new PlanRoom(PlanRoomKind.Existing, -176f, 115.50f, -170f, 121.50f),
                new PlanRoom(PlanRoomKind.Existing, -170f, 115.50f, -163.85f, 121.50f, Label: "Bungalow"),
            },
            StaffPlaces = new[]
            {
                new StaffPlace(new Vector3(-170f, -3.95f, 108.2f), new Vector3(-165f, -3.95f, 108.2f)),
                new StaffPlace(new Vector3(-171.2f, -3.95f, 108.3f), new Vector3(-166.2f, -3.95f, 108.3f)),
                new StaffPlace(new Vector3(-172.4f, -3.95f, 108.3f), new Vector3(-167.4f, -3.95f, 108.3f)),
                new StaffPlace(new Vector3(-170.6f, -3.95f, 107.0f), new Vector3(-165.6f, -3.95f, 107.0f)),
                new StaffPlace(new Vector3(-171.8f, -3.95f, 107.0f), new Vector3(-166.8f, -3.95f, 107.0f)),
            },
            RegisterWorld = () =>
            {
                // Registers the expansions as carport, deck, sunroom, storey, which differs from
                // the upgrade order in BungalowDefinition. The code runs when RegisterWorld is
                // invoked, not when Create runs.
                BungalowCarport.Register();
                BungalowDeck.Register();
                BungalowSunroom.Register();
                BungalowStorey.Register();
            },
            Crew = BungalowCrew.Instance,
            FollowUps = new[]
            {
                new SiteFollowUp(BungalowDefinition.StoreyId, "Second storey: Bungalow", "Ready to move in",
                    new[] { "Three more employees can work here." })
                {
                    // Marks all three existing footprints as New and adds three staff. Its third
                    // room starts at x -169.85 where the base plan has -170. Its Floor of -0.65 is
                    // well above the -3.70 and -4 of the other follow-ups.
                    Name = "Second storey",
                    QuestType = typeof(BungalowStoreyQuest),
                    OrderEntry = "Order the second storey from Ray",
                    Staff = 3,
                    Floor = -0.65f,
                    Plan = new[]
                    {
                        new PlanRoom(PlanRoomKind.New, -176f, 109.35f, -170f, 115.35f),
                        new PlanRoom(PlanRoomKind.New, -176f, 115.50f, -170f, 121.50f),
                        new PlanRoom(PlanRoomKind.New, -169.85f, 115.50f, -163.85f, 121.50f, Label: "Second storey"),
                    },
                },
                new SiteFollowUp(BungalowDefinition.SunroomId, "Sunroom: Bungalow", "Ready to move in",
                    new[] { "Two more employees can work here." })
                {
                    // Keeps the three bungalow rooms as Existing and adds two staff. The new room
                    // spans x -183 to -176.17, beside the rooms that start at x -176, and the
                    // plaque's x of -176.285 falls in that span.
                    Name = "Sunroom",
                    QuestType = typeof(BungalowSunroomQuest),
                    OrderEntry = "Order the sunroom from Ray",
                    Staff = 2,
                    Floor = -3.70f,
                    Plan = new[]
                    {
                        new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f),
                        new PlanRoom(PlanRoomKind.Existing, -176f, 115.50f, -170f, 121.50f),
                        new PlanRoom(PlanRoomKind.Existing, -170f, 115.50f, -163.85f, 121.50f, Label: "Bungalow"),
                        new PlanRoom(PlanRoomKind.New, -183f, 109.35f, -176.17f, 121.35f, Label: "Sunroom"),
                    },
                },
                new SiteFollowUp(BungalowDefinition.CarportId, "Double carport: Bungalow", "Ready for deliveries",
                    new[] { "A second delivery spot under the roof." })
                {
                    // Sets no Staff, unlike the storey and sunroom. Its new room lies at x -168.4
                    // to -162.3, and its Floor is -4.
                    Name = "Double carport",
                    QuestType = typeof(BungalowCarportQuest),
                    OrderEntry = "Order the double carport from Ray",
                    Floor = -4f,
                    Plan = new[]
                    {
                        new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f),
                        new PlanRoom(PlanRoomKind.Existing, -176f, 115.50f, -170f, 121.50f),
                        new PlanRoom(PlanRoomKind.Existing, -170f, 115.50f, -163.85f, 121.50f, Label: "Bungalow"),
                        new PlanRoom(PlanRoomKind.New, -168.4f, 104.6f, -162.3f, 110.7f, Label: "Double carport"),
                    },
                },
                new SiteFollowUp(BungalowDefinition.DeckId, "Slope deck: Bungalow", "Finished",
                    new[] { "A deck over the slope behind the house." })
                {
                    // Also sets no Staff. Its new room at x -194 to -188 lies apart from the
                    // others. It is the only follow-up whose second text argument is "Finished"
                    // rather than a "Ready ..." line.
                    Name = "Slope deck",
                    QuestType = typeof(BungalowDeckQuest),
                    OrderEntry = "Order the slope deck from Ray",
                    Floor = -3.70f,
                    Plan = new[]
                    {
                        new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f),
                        new PlanRoom(PlanRoomKind.Existing, -176f, 115.50f, -170f, 121.50f),
                        new PlanRoom(PlanRoomKind.Existing, -170f, 115.50f, -163.85f, 121.50f, Label: "Bungalow"),
                        new PlanRoom(PlanRoomKind.New, -194f, 107.85f, -188f, 117.85f, Label: "Slope deck"),
                    },
                },
            },
        };
    }
}
