/*
 * Assembles the site definition for the sweatshop build: base definition, vendor dialogue, quest
 * texts, floor plan, staff places, world registration, follow-ups and crew. Each plan entry
 * carries four coordinates and a kind, with existing rooms, new rooms and opening strips. Every
 * Opening strip is 0.12 units thin on one axis, for example x from -60.06 to -59.94 around the
 * shared edge at x = -60. The registration callback registers the world content and then the dock,
 * and the nested crew class forwards each call to the static MingWorkers crew.
 */
using Based.Core;
using Based.Content;
using Based.Content.SiteCrews;
using UnityEngine;

namespace Based.Content.Ming;

/// <summary>The complete Mrs. Ming build site; keep Ming assets and rules in their namespace.</summary>
internal static class MingSite
{
    internal const string VendorNpcId = "ming";
    internal const string VendorContainerId = "based_ming_plan";
    internal const string RequestChoice = "I want to expand the room.";

    /// <summary>
    /// The prices passed here equal the MingDefinition constants, so the quest costs 1,000 for
    /// rights and 3,000 for construction.
    /// </summary>
    public static SiteDefinition Create() => new()
    {
        Base = MingDefinition.Create(rightsPrice: 1000, constructionPrice: 3000),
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
        PhaseTitles = new()
        {
            ["breakthrough"] = "Breakthrough",
            ["frame"] = "Frame",
            ["roof"] = "Roof and interior",
        },
        Restrictions = ["You can keep using the room.", "Keep the red walls clear."],
        KeepClear = MingWorld.KeepClear,
        Plan =
        [
            new(PlanRoomKind.Existing, -65f, 135f, -60f, 141.1f, "Sweatshop"),
            new(PlanRoomKind.Existing, -60f, 137.9f, -56f, 141.1f),
            new(PlanRoomKind.New, -60f, 135.9f, -54f, 137.9f),
            new(PlanRoomKind.New, -56f, 137.9f, -54f, 141.1f),
            new(PlanRoomKind.New, -60f, 141.1f, -54f, 145.1f, "Expansion"),
            new(PlanRoomKind.Opening, -60.06f, 135.9f, -59.94f, 137.9f),
            new(PlanRoomKind.Opening, -60f, 137.84f, -56f, 137.96f),
            new(PlanRoomKind.Opening, -56.06f, 137.9f, -55.94f, 141.1f),
            new(PlanRoomKind.Opening, -60f, 141.04f, -56f, 141.16f),
        ],
        StaffPlaces = new StaffPlace[] { new Vector3(-62.9f, -4f, 144.7f), new Vector3(-63.9f, -4f, 144.3f) },
        RegisterWorld = () =>
        {
            // World content registers first; if the dock registration that follows throws, the
            // exception leaves this callback after the world has already registered.
            MingWorld.Register();
            MingDock.Register();
        },
        Crew = new Crew(),
        FollowUps =
        [
            new("ming.loading-dock", "Loading dock: Sweatshop", "Ready for deliveries",
                ["Deliveries park in the yard behind the restaurant.", "Employees can unload the van from there."]),
        ],
    };

    /// <summary>
    /// Holds no state of its own, so every instance drives the same static MingWorkers crew.
    /// </summary>
    private sealed class Crew : ISiteCrew
    {
        public void Initialize(System.Action<string> info, System.Action<string> warn) => MingWorkers.Initialize(info, warn);
        public void Update(UpgradeStage stage, string phase) => MingWorkers.Update(stage, phase);
        public void Tick() => MingWorkers.Tick();
        public void Cleanup() => MingWorkers.Cleanup();
        public int ActiveCount => MingWorkers.ActiveCount;
    }
}
