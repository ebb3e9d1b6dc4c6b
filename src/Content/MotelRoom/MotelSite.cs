/*
 * Builds the motel's SiteDefinition. It covers the vendor NPC and dialogue, the annex quest folder
 * and board, the floor-plan rectangles, the staff spots, and a deferred world-registration step.
 * Follow-up and story entries pair upgrade ids from MotelDefinition with the quest types declared
 * across these files. Phase ids from MotelDefinition must appear as keys in PhaseTitles; all eight
 * currently do. MotelAnnexQuest is the site's main QuestType. Unlike the back-room and cellar
 * quests, it overrides only BaseId and leaves UpgradeId to ConstructionQuest.
 */
using System.IO;
using Based.Runtime;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;

namespace Based.Content.MotelRoom;

public sealed class MotelAnnexQuest : ConstructionQuest
{
    protected override string BaseId => MotelDefinition.BaseId;
}

/// <summary>
/// The Motel: a room bought in two parts (the rights first, then the annex),
/// with the back room, the loading dock and the cellar as follow-ups.
/// </summary>
internal static class MotelSite
{
    /// <summary>
    /// Constants so other code can reach the same NPC, container and choice text that Create puts
    /// into the definition.
    /// </summary>
    internal const string VendorNpcId = "donna_martin";
    internal const string VendorContainerId = "based_motel_plan";
    internal const string RequestChoice = "I want to expand the room.";

    public static SiteDefinition Create() => new()
    {
        Base = MotelDefinition.Create(),
        UpgradeId = MotelDefinition.AnnexId,
        PropertyName = "Motel Room",
        VendorNpcId = VendorNpcId,
        VendorContainerId = VendorContainerId,
        RequestChoice = RequestChoice,
        ProgressChoice = "How is the construction going?",
        VendorLine = "The lawn behind your room is mine. Build on it, but keep it quiet at night. Here's the plan.",

        // Annex quest, folder, board.
        Title = "Expansion: Motel Room",
        FolderItemId = "based_motel_folder",
        BoardSurfaceId = "based-motel-plan-board",
        QuestType = typeof(MotelAnnexQuest),
        OrderEntry = "Order the annex from Donna",
        BuyFirst = "Buy the Motel Room first.",
        QuestMarker = new Vector3(-71.4f, 0.72f, 78.2f),
        PhaseTitles = new()
        {
            ["annex-clearing"] = "Clearing", ["annex-foundation"] = "Foundation", ["annex-walls"] = "Walls and roof",
            ["backroom-clearing"] = "Clearing", ["backroom-posts"] = "Posts", ["backroom-walls"] = "Walls and roof",
            ["cellar-dig"] = "Digging", ["cellar-shell"] = "Walls and stairs"
        },
        Restrictions = new[] { "You can keep using the room.", "Keep the red wall at the foot of the bed clear." },
        KeepClear = MotelAnnex.KeepClear,

        Plan = new[]
        {
            new PlanRoom(PlanRoomKind.Existing, -73.89f, 80.69f, -67.893f, 85.69f, "Motel Room"),
            new PlanRoom(PlanRoomKind.New, -73.89f, 75.94f, -67.893f, 80.69f, "Annex"),
            new PlanRoom(PlanRoomKind.Opening, -69.893f, 80.63f, -68.393f, 80.75f)
        },
        StaffPlaces = new StaffPlace[]
        {
            new Vector3(-73.4f, 0.72f, 76.4f), new Vector3(-72.4f, 0.72f, 76.4f),
            new(new Vector3(-80.2f, 0.72f, 86f), new Vector3(-77.5f, 0.72f, 84.2f)),
            MotelCellar.StaffPlace
        },
        FirstStaff = 2,

        RegisterWorld = () =>
        {
            // Inside a lambda, these calls run only when the site invokes RegisterWorld, not while
            // Create builds the definition.
            MotelAnnex.Register();
            MotelBackRoom.Register();
            MotelDock.Register();
        },
        Crew = MotelCrew.Instance,
        FollowUps = new[]
        {
            new SiteFollowUp(MotelDefinition.BackRoomId, "Back room: Motel Room", "Ready to move in",
                new[] { "One more employee can work here." })
            {
                // Staff = 1 matches the "One more employee" restriction text. The plan redraws the
                // room and annex as Existing and adds a second opening on their shared west edge
                // at -74.24, from -74.3 to -74.18.
                Name = "Back room", QuestType = typeof(MotelBackRoomQuest), OrderEntry = "Order the back room from Donna",
                Staff = 1, Floor = 0.72f, KeepClear = MotelBackRoom.KeepClear,
                Plan = new[]
                {
                    new PlanRoom(PlanRoomKind.Existing, -74.24f, 81.66f, -68.243f, 86.66f, "Motel Room"),
                    new PlanRoom(PlanRoomKind.Existing, -74.24f, 76.91f, -68.243f, 81.66f, "Annex"),
                    new PlanRoom(PlanRoomKind.Opening, -70.243f, 81.6f, -68.743f, 81.72f),
                    new PlanRoom(PlanRoomKind.New, -80.74f, 81.66f, -74.24f, 86.66f, "Back room"),
                    new PlanRoom(PlanRoomKind.Opening, -74.3f, 82.16f, -74.18f, 84.16f)
                }
            },
            new SiteFollowUp("donna.motel-dock", "Loading dock: Motel Room", "Ready for deliveries",
                new[] { "Deliveries park on the turning circle.", "Keep the turning circle clear." })
            {
                // The dock upgrade has no construction phases in MotelDefinition and no QuestType
                // here. VehicleClear names MotelDock.Bay, and VehicleBlocked carries a {0}
                // composite-format placeholder.
                Name = "Loading dock", Floor = 0.01f,
                Plan = new[]
                {
                    new PlanRoom(PlanRoomKind.Existing, -73.89f, 81.66f, -67.893f, 86.66f, "Motel Room"),
                    new PlanRoom(PlanRoomKind.New, -61.9f, 81f, -58.8f, 87.2f, "Loading dock")
                },
                PurchaseLine = "Keep the turning circle clear, or the delivery van can't back in.",
                VehicleClear = new[] { MotelDock.Bay },
                VehicleBlocked = "Move {0} off the turning circle."
            },
            new SiteFollowUp(MotelDefinition.CellarId, "Cellar: Motel Room", "Ready to go down",
                new[] { "Keep the north wall west of the opening clear." })
            {
                // Floor -2.4 is the only negative floor among these entries. The plan's first New
                // rectangle lies on the annex footprint, and the second, labelled null, on the
                // room footprint. The opening between them runs from 80.73 to 81.6.
                Name = "Cellar", QuestType = typeof(MotelCellarQuest), OrderEntry = "Have Donna's crew open the wall",
                Staff = 1, StaffAfterStory = MotelDefinition.StoryTold,
                Floor = -2.4f,
                KeepClear = MotelCellar.KeepClear,

                Plan = new[]
                {
                    new PlanRoom(PlanRoomKind.New, -73.89f, 75.94f, -67.893f, 80.7f, "Cellar"),
                    new PlanRoom(PlanRoomKind.New, -73.89f, 81.66f, -67.893f, 86.66f, null),
                    new PlanRoom(PlanRoomKind.Opening, -69.95f, 80.73f, -69.84f, 81.6f)
                },
                PurchaseLine = "Nobody goes into that wall until my guys are done.",
                MissedLine = "That vent under your annex was glowing all night again. Whatever you're cooking under there runs on my power. Go look, or I send my guys and bill you for it.",
                DiscoveredLine = "So there is something under your annex. It's on no plan of mine and on no insurance of mine. My guys open it for $2,500. Cash. The folder's in your room."
            }
        },
        Stories = new[]
        {
            new SiteStory(MotelDefinition.CellarId, typeof(MotelVanceQuest), "Room One",
                "Something has lived under Room One since 1994. It says it owes Donna rent.",
                new[] { "Let Mr. Vance talk", "Pay Donna thirty years of rent ($1,994)", "Tell Mr. Vance" })
            {
                // The $1,994 in the choice and payment texts is literal and will not follow a
                // change to MotelDefinition.BackRent. The payment id is BackRentId, whose only
                // prerequisite is the cellar.
                StartAt = MotelDefinition.StoryTalked,
                Payment = new StoryPayment(MotelDefinition.BackRentId, MotelDefinition.StoryTalked, MotelDefinition.StoryPaid,
                    "based_motel_backrent", "Pay Mr. Vance's back rent ($1,994)",
                    "The guy in the walls is real? ...Of course he is. $1,994, and I never saw him. You never saw me take it either.",
                    "Paid in full. Thirty years late, and he still owes me for the smell.")
            }
        }
    };
}
