/*
 * Assembles the SiteDefinition that gives the Sweatshop its own texts, ids, quest class, marker,
 * phase titles, board plan, staff places, world registration, worker crew and loading-dock
 * follow-up. Each Create call builds a fresh definition with a new MingDefinition and Crew. The
 * titles cover breakthrough, frame and roof, and the dock upgrade has no phases and needs the main
 * upgrade. These are the conditions SiteDefinition.Validate checks. Crew forwards every ISiteCrew
 * call to static MingWorkers members.
 */
using Based.Core;
using Based.Runtime;

using UnityEngine;

namespace Based.Content.Ming;

/// <summary>
/// Mrs. Ming's plant behind the market fence, and what the builders do there.
/// </summary>
internal static class MingSite
{
    /// <summary>
    /// Internal so other code can reuse the same npc id, conversation id and option text.
    /// </summary>
    internal const string VendorNpcId = "ming";
    internal const string VendorContainerId = "based_ming_plan";
    internal const string RequestChoice = "I want to expand the room.";

    /// <summary>
    /// Plan rooms are rectangles given as min x, min z, max x, max z. Existing rooms are kept, New
    /// rooms are added, and each Opening is a 0.12-wide strip straddling a shared edge. For
    /// example, x -60.06 to -59.94 over z 135.9 to 137.9 sits on the x = -60 wall between the
    /// Sweatshop room and the first new room.
    /// </summary>
    public static SiteDefinition Create() => new()
    {
        Base = MingDefinition.Create(),
        UpgradeId = MingDefinition.UpgradeId,
        PropertyName = "Sweatshop",

        VendorNpcId = VendorNpcId,
        VendorContainerId = VendorContainerId,
        RequestChoice = RequestChoice,
        ProgressChoice = "How is the construction going?",
        VendorLine = "Oh yes, very good! Bigger room, yes? Here is the plan.",

        Title = "Expansion: Sweatshop",
        FolderItemId = "based_project_folder",
        BoardSurfaceId = "based-plan-board",
        QuestType = typeof(MingConstructionQuest),
        OrderEntry = "Order the construction from Mrs. Ming",
        BuyFirst = "Buy the Sweatshop first.",
        QuestMarker = new Vector3(-57f, -0.25f, 140f),

        PhaseTitles = new Dictionary<string, string>
        {
            ["breakthrough"] = "Breakthrough",
            ["frame"] = "Frame",
            ["roof"] = "Roof and interior",
        },

        Restrictions = new[]
        {
            "You can keep using the room.",
            "Keep the red walls clear.",
        },

        KeepClear = MingWorld.KeepClear,
        Plan = new[]
        {
            new PlanRoom(PlanRoomKind.Existing, -65f, 135f, -60f, 141.1f, "Sweatshop"),
            new PlanRoom(PlanRoomKind.Existing, -60f, 137.9f, -56f, 141.1f),
            new PlanRoom(PlanRoomKind.New, -60f, 135.9f, -54f, 137.9f),
            new PlanRoom(PlanRoomKind.New, -56f, 137.9f, -54f, 141.1f),
            new PlanRoom(PlanRoomKind.New, -60f, 141.1f, -54f, 145.1f, "Expansion"),
            new PlanRoom(PlanRoomKind.Opening, -60.06f, 135.9f, -59.94f, 137.9f),
            new PlanRoom(PlanRoomKind.Opening, -60f, 137.84f, -56f, 137.96f),
            new PlanRoom(PlanRoomKind.Opening, -56.06f, 137.9f, -55.94f, 141.1f),
            new PlanRoom(PlanRoomKind.Opening, -60f, 141.04f, -56f, 141.16f),
        },
        StaffPlaces = new[]
        {
            new Vector3(-62.9f, -4f, 144.7f),
            new Vector3(-63.9f, -4f, 144.3f),
        },
        RegisterWorld = () =>
        {
            MingWorld.Register();
            // MingDock.Register returns at once after its first success and throws if
            // MapExpansions rejects the dock. That exception leaves RegisterWorld after
            // MingWorld.Register has already run.
            MingDock.Register();
        },
        Crew = new Crew(),

        FollowUps = new[]
        {
            new SiteFollowUp(
                MingDefinition.DockUpgradeId,
                "Loading dock: Sweatshop",
                "Ready for deliveries",
                new[]
                {
                    "Deliveries park in the yard behind the restaurant.",
                    "Employees can unload the van from there.",
                }),
        },
    };

    /// <summary>
    /// Hands the shared system's calls to Mrs. Ming's workers.
    /// </summary>
    private sealed class Crew : ISiteCrew
    {
        public void Initialize(Action<string> info, Action<string> warn) =>
            MingWorkers.Initialize(info, warn);

        public void Update(UpgradeStage stage, string phase) =>
            MingWorkers.Update(stage, phase);

        public void Tick() => MingWorkers.Tick();

        public void Cleanup() => MingWorkers.Cleanup();

        /// <summary>
        /// Read from MingWorkers on every access, with no cached value.
        /// </summary>
        public int ActiveCount => MingWorkers.ActiveCount;
    }
}
