/*
 * Drop runs a chain of early exits (not the host, a permit, no trash manager, no qualifying room,
 * no floor height, nothing left after tips), logs which one stopped it, and only then places
 * pieces. RoomsOf, FloorOf and CountFor supply the rooms, the floor height and the wanted count,
 * and CountIn reuses the first two to count trash already lying in those rooms. One System.Random
 * seeded from the site and upgrade name drives every pick, so the same upgrade always starts from
 * the same number sequence. Spot tests each candidate point against the live scene with a raycast
 * and a navmesh sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Based.Content;
using UnityEngine;
using UnityEngine.AI;

namespace Based.Runtime
{
    /// <summary>
    /// The construction litter: when an upgrade is built, trash is scattered through the
    /// new rooms of its plan. The first piece is a trash bag, the rest are a weighted pick
    /// of small trash. The count is eight pieces plus one per twelve square metres of new
    /// rooms, at most fifteen, and fewer when the tips paid for part of the cleanup. Each
    /// piece lands on the floor at least 0.35 m from a room's edge and on the navmesh.
    /// Only the host drops the litter; the game's TrashManager creates the pieces.
    /// </summary>
    internal static class ConstructionLitter
    {
        internal const int MinItems = 8;
        internal const int MaxItems = 15;
        private const float SquareMetresPerItem = 12f;
        private const float MinRoomSide = 2f;
        private const float Margin = 0.35f;
        /// <summary>
        /// The ray starts 1.6 m above the floor and runs 1.9 m, so it reaches 0.3 m below the
        /// floor, the same band FloorTolerance accepts.
        /// </summary>
        private const float RayHeight = 1.6f;
        private const float FloorTolerance = 0.3f;
        private const float NavReach = 0.35f;
        private const float DropHeight = 0.15f;
        private const int TriesPerItem = 8;
        /// <summary>
        /// Only the first piece uses this id, and only this id goes through CreateTrashBag; every
        /// other id goes through CreateTrashItem.
        /// </summary>
        private const string Bag = "trashbag";

        /// <summary>
        /// Pick draws from these weights, which total 16: a roll of 0 to 4 gives usedcigarette, 5
        /// to 7 cigarettebox, 8 to 10 energydrink, 11 to 12 glassbottle, 13 to 14 waterbottle and
        /// 15 cigarette.
        /// </summary>
        private static readonly (string Id, int Weight)[] Pieces =
        {
            ("usedcigarette", 5),
            ("cigarettebox", 3),
            ("energydrink", 3),
            ("glassbottle", 2),
            ("waterbottle", 2),
            ("cigarette", 1),
        };

        internal static void Drop(SiteDefinition site, string upgradeId)
        {
            // Besides labelling every log line, this name seeds the random source, so changing its
            // format changes where the litter lands.
            string name = site.Base.Id + "/" + upgradeId;

            if (!NativeBus.IsHost)
            {
                Mod.Log($"Construction litter for {name} left to the host.");
                return;
            }

            if (site.UpgradeOf(upgradeId).IsPermit)
            {
                Mod.Log($"Construction litter for {name} skipped: a permit has no work.");
                return;
            }

            if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Trash.TrashManager>.InstanceExists)
            {
                Mod.Warn($"Construction litter for {name} not dropped: the trash manager is missing.");
                return;
            }

            var rooms = RoomsOf(site, upgradeId);
            if (rooms.Count == 0)
            {
                Mod.Log($"Construction litter for {name} skipped: the plan has no new room of at least {MinRoomSide} m.");
                return;
            }

            float floor = FloorOf(site, upgradeId);
            if (float.IsNaN(floor))
            {
                Mod.Warn($"Construction litter for {name} not dropped: no floor height (follow-up Floor or a staff place).");
                return;
            }

            int wanted = CountFor(rooms);
            // The tip rules can lower the wanted count; paid and owed are used only in the log
            // messages.
            int count = Tips.LitterCount(site, upgradeId, wanted, out var paid, out var owed);
            if (count == 0)
            {
                Mod.Log($"Construction litter for {name} skipped: the crew got ${paid} of ${owed} in tips and cleaned up.");
                return;
            }
            if (count < wanted)
                Mod.Log($"Construction litter for {name}: {count} of {wanted} piece(s) after ${paid} of ${owed} in tips.");
            var random = new System.Random(Seed(name));
            var manager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Trash.TrashManager>.Instance;
            int dropped = 0;
            int missed = 0;
            var made = new Dictionary<string, int>();
            for (int i = 0; i < count; i++)
            {
                // The bag comes first, so a count of one yields just the bag.
                string item = i == 0 ? Bag : Pick(random);
                // A piece with no valid spot is counted as missed and skipped, and the loop goes
                // on, so later pieces still get their tries.
                if (!Spot(rooms, floor, random, out var point))
                {
                    missed++;
                    Mod.Warn($"Construction litter for {name}: no free floor found for piece {i + 1} ({item}) after {TriesPerItem} tries.");
                    continue;
                }
                var rotation = Quaternion.Euler(
                    (float)random.NextDouble() * 360f,
                    (float)random.NextDouble() * 360f,
                    (float)random.NextDouble() * 360f);
                var instance = item == Bag
                    ? manager.CreateTrashBag(item, point, rotation, new Il2CppScheduleOne.Persistence.TrashContentData(), Vector3.zero, "")
                    : manager.CreateTrashItem(item, point, rotation, Vector3.zero, "");
                if (instance == null)
                {
                    missed++;
                    Mod.Warn($"Construction litter for {name}: the game created no item for '{item}' at {point}.");
                    continue;
                }
                dropped++;
                // The per-id tally feeds only the summary log, for example "1 trashbag, 3
                // usedcigarette".
                made[item] = made.TryGetValue(item, out var seen) ? seen + 1 : 1;
            }

            Mod.Log($"Construction litter for {name}: {dropped} of {count} piece(s) dropped over {rooms.Count} room(s) at floor {floor:F2} ({string.Join(", ", made.Select(p => $"{p.Value} {p.Key}"))})"
                + (missed > 0 ? $", {missed} missed" : "") + ".");
        }

        /// <summary>
        /// Only rooms of kind New with both sides at least 2 m count; anything narrower is dropped
        /// here and so never receives litter or area.
        /// </summary>
        internal static List<PlanRoom> RoomsOf(SiteDefinition site, string upgradeId)
        {
            return site.PlanOf(upgradeId)
                .Where(r => r.Kind == PlanRoomKind.New && r.MaxX - r.MinX >= MinRoomSide && r.MaxZ - r.MinZ >= MinRoomSide)
                .ToList();
        }

        /// <summary>
        /// A follow-up for this upgrade with a real Floor wins; otherwise the first staff place's
        /// height is used; with neither, NaN tells Drop to stop.
        /// </summary>
        internal static float FloorOf(SiteDefinition site, string upgradeId)
        {
            var follow = site.FollowUps.FirstOrDefault(f => f.UpgradeId == upgradeId);
            if (follow != null && !float.IsNaN(follow.Floor))
                return follow.Floor;
            return site.StaffPlaces.Count > 0 ? site.StaffPlaces[0].At.y : float.NaN;
        }

        /// <summary>
        /// The count grows with the total floor area of the rooms: 60 m² gives 8 + 5 = 13 pieces,
        /// while 100 m² gives 8 + 8 = 16, which is clamped to 15.
        /// </summary>
        internal static int CountFor(IReadOnlyList<PlanRoom> rooms)
        {
            float area = rooms.Sum(r => (r.MaxX - r.MinX) * (r.MaxZ - r.MinZ));
            return Mathf.Clamp(MinItems + Mathf.FloorToInt(area / SquareMetresPerItem), MinItems, MaxItems);
        }

        /// <summary>
        /// Returns -1 when the trash manager or its item list is missing; otherwise it counts every
        /// trash item within 1 m vertically of the floor whose x and z fall inside any room.
        /// </summary>
        internal static int CountIn(SiteDefinition site, string upgradeId)
        {
            if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Trash.TrashManager>.InstanceExists) return -1;
            var rooms = RoomsOf(site, upgradeId);
            float floor = FloorOf(site, upgradeId);
            var items = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Trash.TrashManager>.Instance._trashItems;
            if (items == null) return -1;
            int count = 0;
            foreach (var item in items)
            {
                if (item == null) continue;
                var position = item.transform.position;
                // Room edges count as inside and the 0.35 m margin is not applied; with a NaN
                // floor the comparison is always false, so the count is 0.
                if (Mathf.Abs(position.y - floor) <= 1f
                    && rooms.Any(r => position.x >= r.MinX && position.x <= r.MaxX && position.z >= r.MinZ && position.z <= r.MaxZ))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Walks the cumulative weights, subtracting each weight until the roll falls below one.
        /// </summary>
        private static string Pick(System.Random random)
        {
            int total = Pieces.Sum(p => p.Weight);
            int roll = random.Next(total);
            foreach (var (id, weight) in Pieces)
            {
                if (roll < weight) return id;
                roll -= weight;
            }
            return Pieces[0].Id;
        }

        /// <summary>
        /// Each try picks a room weighted by area, then a point inside its margins, and keeps the
        /// point only if the floor under it is near the expected height, fairly flat and on the
        /// navmesh.
        /// </summary>
        private static bool Spot(IReadOnlyList<PlanRoom> rooms, float floor, System.Random random, out Vector3 at)
        {
            float area = rooms.Sum(r => (r.MaxX - r.MinX) * (r.MaxZ - r.MinZ));
            for (int tries = 0; tries < TriesPerItem; tries++)
            {
                float pick = (float)random.NextDouble() * area;
                // The last room is the default so a rounding leftover after the subtractions still
                // lands in a room.
                var room = rooms[rooms.Count - 1];
                foreach (var r in rooms)
                {
                    float size = (r.MaxX - r.MinX) * (r.MaxZ - r.MinZ);
                    // With rooms of 10 m² and 30 m² and a pick of 25, the first room is passed (25
                    // - 10 = 15) and the second is chosen because 15 < 30.
                    if (pick < size) { room = r; break; }
                    pick -= size;
                }
                // Rooms are at least 2 m wide, so the span left after both 0.35 m margins is at
                // least 1.3 m and never inverts.
                float x = Mathf.Lerp(room.MinX + Margin, room.MaxX - Margin, (float)random.NextDouble());
                float z = Mathf.Lerp(room.MinZ + Margin, room.MaxZ - Margin, (float)random.NextDouble());
                // The ray hits every layer and ignores triggers; a normal y of at least 0.7
                // rejects slopes steeper than roughly 45 degrees.
                if (Physics.Raycast(new Vector3(x, floor + RayHeight, z), Vector3.down, out var hit, RayHeight + 0.3f, ~0, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.point.y - floor) <= FloorTolerance
                    && hit.normal.y >= 0.7f
                    && NavMesh.SamplePosition(hit.point, out _, NavReach, NavMesh.AllAreas))
                {
                    // The piece is placed 0.15 m above the hit so it starts clear of the floor.
                    at = new Vector3(hit.point.x, hit.point.y + DropHeight, hit.point.z);
                    return true;
                }
            }
            at = default;
            return false;
        }

        /// <summary>
        /// Each character is XORed into the hash and then multiplied, so equal names give equal
        /// seeds from one run to the next, which string.GetHashCode does not promise.
        /// </summary>
        private static int Seed(string text)
        {
            uint hash = 2166136261;
            foreach (char ch in text)
            {
                hash ^= ch;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
