/*
 * Builds the SiteDefinition for the storage unit: its base definition, vendor and dialogue, quest
 * marker, phase titles, plan, staff places, world registration, crew and four follow-up upgrades.
 * Each call to Create returns a new definition object.
 */
namespace Based.Content.StorageUnit;

using Based.Runtime;
using System.Collections.Generic;
using UnityEngine;

internal static class StorageSite
{
    /// <summary>
    /// Exposed as a constant so other code can name the vendor's container by the same string.
    /// </summary>
    internal const string VendorContainerId = "based_storage_plan";

    /// <summary>
    /// The third and fourth staff places use each other's position as their second point. The other
    /// three use StorageWorld.FireSpot.
    /// </summary>
    public static SiteDefinition Create()
    {
        return new SiteDefinition
        {
            Base = StorageDefinition.Create(),
            UpgradeId = "ray.storageunit-permit",
            Menu = true,
            PropertyName = "Storage Unit",
            VendorNpcId = "ray_hoffman",
            VendorContainerId = VendorContainerId,
            VendorLine = "Sure. The whole upper floor is empty, nobody rents it.",
            Title = "Expansion: Storage Unit",
            FolderItemId = "based_storage_folder",
            BoardSurfaceId = "based-storage-plan-board",
            BuyFirst = "Buy the Storage Unit first.",
            QuestMarker = new Vector3(-9.84f, 0f, 98.5f),
            PhaseTitles = new Dictionary<string, string>
            {
                ["loft-stair"] = "Steel stairs",
                ["loft-door"] = "Door and partitions",
                ["east-open"] = "Opening to the walkway",
                ["south-open"] = "Opening to the south",
            },
            Plan = new[]
            {
                new PlanRoom(PlanRoomKind.Existing, -8.8f, 103.8f, -3.8f, 114f, "Storage Unit"),
            },
            StaffPlaces = new[]
            {
                new StaffPlace(new Vector3(-13.25f, 0.1f, 102.55f), StorageWorld.FireSpot),
                new StaffPlace(new Vector3(-11.50f, 0.1f, 102.70f), StorageWorld.FireSpot),
                new StaffPlace(new Vector3(-9.25f, 0.1f, 97.6f), new Vector3(-10.60f, 0.1f, 97.9f)),
                new StaffPlace(new Vector3(-10.60f, 0.1f, 97.9f), new Vector3(-9.25f, 0.1f, 97.6f)),
                new StaffPlace(new Vector3(-12.95f, 0.1f, 101.6f), StorageWorld.FireSpot),
            },
            RegisterWorld = StorageWorld.Register,
            Crew = StorageCrew.Instance,
            FollowUps = new[]
            {
                new SiteFollowUp(
                    "ray.storageunit-loft",
                    "Loft: Storage Unit",
                    "Ready to move in",
                    new[] { "Two more employees can work here.", "An outside steel stair leads up." })
                {
                    // The ID "ray.storageunit-loft" equals StorageLoftQuest.UpgradeId, and the
                    // east and south entries match their quest classes the same way. The Floor of
                    // 3.25 is the walkway height that StorageLadder lowers its ladder to.
                    Name = "Loft above the unit",
                    QuestType = typeof(StorageLoftQuest),
                    OrderEntry = "Order the loft from Ray",
                    Staff = 2,
                    Floor = 3.25f,
                    Plan = new[]
                    {
                        new PlanRoom(PlanRoomKind.Existing, -8.8f, 103.8f, -3.8f, 114f, null),
                        new PlanRoom(PlanRoomKind.New, -8.75f, 103.8f, -2.2f, 113.8f, "Loft"),
                        new PlanRoom(PlanRoomKind.New, -10.65f, 98.7f, -9.01f, 106.3f, null),
                    },
                },
                new SiteFollowUp(
                    "ray.storageunit-east",
                    "East units: Storage Unit",
                    "Ready to move in",
                    new[] { "Two more employees can work here." })
                {
                    // The existing "Loft" room repeats the new room of the loft upgrade. The new
                    // "Expansion" starts at -2.2, where the loft ends.
                    Name = "East units",
                    QuestType = typeof(StorageEastQuest),
                    OrderEntry = "Order the east units from Ray",
                    Staff = 2,
                    Floor = 3.25f,
                    Plan = new[]
                    {
                        new PlanRoom(PlanRoomKind.Existing, -8.75f, 103.8f, -2.2f, 113.8f, "Loft"),
                        new PlanRoom(PlanRoomKind.New, -2.2f, 103.8f, 3.2f, 113.8f, "Expansion"),
                    },
                },
                new SiteFollowUp(
                    "ray.storageunit-south",
                    "South units: Storage Unit",
                    "Ready to move in",
                    new[] { "One more employee can work here." })
                {
                    // The existing room's span from -8.75 to 3.2 covers both the loft and the east
                    // units. The new room ends at 103.8, where they begin.
                    Name = "South units",
                    QuestType = typeof(StorageSouthQuest),
                    OrderEntry = "Order the south units from Ray",
                    Staff = 1,
                    Floor = 3.25f,
                    Plan = new[]
                    {
                        new PlanRoom(PlanRoomKind.Existing, -8.75f, 103.8f, 3.2f, 113.8f, "Loft"),
                        new PlanRoom(PlanRoomKind.New, -2.2f, 94f, 3.2f, 103.8f, "Expansion"),
                    },
                },
                new SiteFollowUp(
                    "ray.storageunit-bay",
                    "Second loading bay: Storage Unit",
                    "Ready for deliveries",
                    new[] { "A second delivery spot in the hall." })
                {
                    // No quest type, staff count, floor or plan is set for the loading bay, so
                    // those members keep their defaults.
                    Name = "Second loading bay",
                },
            },
        };
    }
}
