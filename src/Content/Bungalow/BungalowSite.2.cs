/*
 * Assembles the SiteDefinition that ties the Bungalow base from BungalowDefinition to its permit
 * upgrade, vendor and menu texts, floor plan, staff spots and four expansion follow-ups. Each
 * follow-up points at one upgrade id, names the matching quest class from BungalowQuests and
 * carries its own plan marking which rooms it builds. RegisterWorld bundles the four expansion
 * registrations into one callback for the site.
 */
using System.Collections.Generic;
using Based.Core;
using Based.Runtime;
using UnityEngine;

namespace Based.Content.Bungalow
{
    /// <summary>Registers the Bungalow permit beside the built-in bases.</summary>
    internal static class BungalowSite
    {
        /// <summary>
        /// Internal, so other classes in the assembly can read the same plan-container id that the
        /// site definition below passes as VendorContainerId.
        /// </summary>
        internal const string VendorContainerId = "based_bungalow_plan";

        /// <summary>
        /// Returns a freshly built SiteDefinition on each call, with a new BaseDefinition from
        /// BungalowDefinition.Create. PhaseTitles must keep a key for each phase id defined there,
        /// and all nine are listed. Floor differs per follow-up: -0.65 for the storey, 3.05 above
        /// the -3.7 shared by StaffPlaces, the sunroom and the deck, and -4 for the carport.
        /// </summary>
        public static SiteDefinition Create()
        {
            // Plan rooms take a kind, four numbers and an optional label, where -170 and 115.5
            // also appear as QuestMarker's x and z. The sunroom, carport and deck plans repeat the
            // three Existing base rooms and add one New room. The storey plan instead marks all
            // three rooms New, its labelled room starting at -169.85 rather than -170. Only the
            // storey and sunroom set Staff, 3 and 2, matching their "Three more" and "Two more"
            // texts.
            return new SiteDefinition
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
                QuestMarker = new Vector3(-170f, -3.7f, 115.5f),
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
                    ["deck-stilts"] = "Stilts"
                },
                Plan = new[]
                {
                    new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f, null),
                    new PlanRoom(PlanRoomKind.Existing, -176f, 115.5f, -170f, 121.5f, null),
                    new PlanRoom(PlanRoomKind.Existing, -170f, 115.5f, -163.85f, 121.5f, "Bungalow")
                },
                StaffPlaces = new[]
                {
                    (StaffPlace)new Vector3(-174.5f, -3.7f, 110.5f),
                    (StaffPlace)new Vector3(-173.5f, -3.7f, 110.5f),
                    (StaffPlace)new Vector3(-172.5f, -3.7f, 110.5f),
                    (StaffPlace)new Vector3(-174.5f, -3.7f, 111.5f),
                    (StaffPlace)new Vector3(-173.5f, -3.7f, 111.5f)
                },
                RegisterWorld = () =>
                {
                    // Runs the four expansion registrations in one callback, in the order carport,
                    // deck, sunroom and storey, one for each expansion defined in
                    // BungalowDefinition.
                    BungalowCarport.Register();
                    BungalowDeck.Register();
                    BungalowSunroom.Register();
                    BungalowStorey.Register();
                },
                Crew = BungalowCrew.Instance,
                FollowUps = new[]
                {
                    new SiteFollowUp(
                        BungalowDefinition.StoreyId,
                        "Second storey: Bungalow",
                        "Ready to move in",
                        new[] { "Three more employees can work here." }) { Name = "Second storey",
                        QuestType = typeof(BungalowStoreyQuest),
                        OrderEntry = "Order the second storey from Ray",
                        Staff = 3,
                        Floor = -0.65f,
                        Plan = new[]
                        {
                            new PlanRoom(PlanRoomKind.New, -176f, 109.35f, -170f, 115.35f, null),
                            new PlanRoom(PlanRoomKind.New, -176f, 115.5f, -170f, 121.5f, null),
                            new PlanRoom(PlanRoomKind.New, -169.85f, 115.5f, -163.85f, 121.5f, "Second storey")
                        } },
                    new SiteFollowUp(
                        BungalowDefinition.SunroomId,
                        "Sunroom: Bungalow",
                        "Ready to move in",
                        new[] { "Two more employees can work here." }) { Name = "Sunroom",
                        QuestType = typeof(BungalowSunroomQuest),
                        OrderEntry = "Order the sunroom from Ray",
                        Staff = 2,
                        Floor = -3.7f,
                        Plan = new[]
                        {
                            new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f, null),
                            new PlanRoom(PlanRoomKind.Existing, -176f, 115.5f, -170f, 121.5f, null),
                            new PlanRoom(PlanRoomKind.Existing, -170f, 115.5f, -163.85f, 121.5f, "Bungalow"),
                            new PlanRoom(PlanRoomKind.New, -183f, 109.35f, -176.17f, 121.35f, "Sunroom")
                        } },
                    new SiteFollowUp(
                        BungalowDefinition.CarportId,
                        "Double carport: Bungalow",
                        "Ready for deliveries",
                        new[] { "A second delivery spot under the roof." }) { Name = "Double carport",
                        QuestType = typeof(BungalowCarportQuest),
                        OrderEntry = "Order the double carport from Ray",
                        Floor = -4f,
                        Plan = new[]
                        {
                            new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f, null),
                            new PlanRoom(PlanRoomKind.Existing, -176f, 115.5f, -170f, 121.5f, null),
                            new PlanRoom(PlanRoomKind.Existing, -170f, 115.5f, -163.85f, 121.5f, "Bungalow"),
                            new PlanRoom(PlanRoomKind.New, -168.4f, 104.6f, -162.3f, 110.7f, "Double carport")
                        } },
                    new SiteFollowUp(
                        BungalowDefinition.DeckId,
                        "Slope deck: Bungalow",
                        "Finished",
                        new[] { "A deck over the slope behind the house." }) { Name = "Slope deck",
                        QuestType = typeof(BungalowDeckQuest),
                        OrderEntry = "Order the slope deck from Ray",
                        Floor = -3.7f,
                        Plan = new[]
                        {
                            new PlanRoom(PlanRoomKind.Existing, -176f, 109.35f, -170f, 115.35f, null),
                            new PlanRoom(PlanRoomKind.Existing, -176f, 115.5f, -170f, 121.5f, null),
                            new PlanRoom(PlanRoomKind.Existing, -170f, 115.5f, -163.85f, 121.5f, "Bungalow"),
                            new PlanRoom(PlanRoomKind.New, -194f, 107.85f, -188f, 117.85f, "Slope deck")
                        } }
                }
            };
        }
    }
}
