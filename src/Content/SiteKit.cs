/*
 * Builds the MapExpansions copy definitions that dress a property's site and appends them to a
 * WorldStateDefinition's Copies. Each pose is given in scene coordinates measured from _pivot, and
 * every definition is framed on the property with the property's yaw added. Props come from Copy,
 * which places a template so that a chosen source point lands on a target. Collision and painted
 * boxes hang off anchor copies from Turned, which turn about a centre that stays put. Offcuts
 * scatters pieces from a seeded Random and uses SinkApart and Apart to keep overlapping pieces
 * apart in height. Block, Face, Solid and BoundsOf are the box helpers the others share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Based.Content
{
    /// <summary>
    /// A site's stock parts, copied from the game's scene and posed where the site wants them.
    ///
    /// Each copy is placed through <see cref="MapExpansions.CopyDefinition.At"/> in the
    /// property's frame. No game file changes. Positions are given relative to
    /// <c>_pivot</c>, and the property's own yaw is added to every copy.
    /// </summary>
    internal sealed class SiteKit
    {
        /// <summary>An object rule's name that matches every object in its area.</summary>
        internal const string Any = "";

        // A wooden pallet from the north waterfront.
        private const string Pallet = "Map/Hyland Point/Region_Northtown/North Waterfront/Pallet Prop (2)";

        // SM_Prop_Plank_01 from the tattoo parlour's interior.
        private const string Plank = "Map/Hyland Point/Region_Westville/Tattoo Parlour New/Interior/GameObject/SM_Prop_Plank_01";

        // Height of the pallet's deck above its origin.
        private const float PalletDeck = 0.2f;

        // A plank's thickness.
        private const float PlankThickness = 0.04f;

        private const string FoldingTable = "Map/SpecialCustomerCamps/BikerCamp/Container/Props/Table_Foldout/Table_Foldout_LOD0";

        /// <summary>
        /// Scale of the table copy. Table computes the top of its collision block with a literal
        /// 0.9 rather than this constant, so the two have to be kept in step by hand.
        /// </summary>
        internal const float TableScale = 0.9f;

        // The encampment's props: bucket, jerry can and cinderblock. The bucket is
        // posed 20 cm lower than the floor it is given, hence BucketUprightDrop.
        private const string Camp = "Map/Hyland Point/Region_Westville/Encampment/";
        private const float BucketUprightDrop = 0.20f;

        // The construction site's cone.
        private const string BuildSite = "Map/Hyland Point/Region_Westville/Construction Site/";
        private const float ConeCentre = 0.23f;

        /// <summary>
        /// Material names used as the default stick and board materials of Offcuts; Timber also
        /// finishes every Stake.
        /// </summary>
        internal const string Timber = "wood brown";
        internal const string Boards = "wood planks medium brown mat";

        /// <summary>
        /// Set as the Frame of every definition built here, including the rubble returned by
        /// Breakthrough.Rubble.
        /// </summary>
        private readonly string _property;
        /// <summary>
        /// Template for every box-carrying copy made by Turned, and passed on to
        /// Breakthrough.Rubble.
        /// </summary>
        private readonly string _anchor;
        /// <summary>
        /// Origin that source points and box centres are measured from; Boxes turns about it by
        /// zero, so boxes given in this frame stay where they are.
        /// </summary>
        private readonly Vector3 _pivot;
        /// <summary>
        /// Property yaw in degrees, added to the yaw of every copy and used to re-express the tilt
        /// of the rotation overload of Copy.
        /// </summary>
        private readonly float _yaw;

        // Paths under the anchor that every geometry copy leaves out.
        private readonly string[] _anchorExclude;

        /// <summary>
        /// The exclusion array is stored as the same reference, so later changes to it show in
        /// copies made afterwards.
        /// </summary>
        internal SiteKit(string property, string anchor, Vector3 pivot, float yaw, params string[] anchorExclude)
        {
            _property = property;
            _anchor = anchor;
            _pivot = pivot;
            _yaw = yaw;

            _anchorExclude = anchorExclude;
        }

        /// <summary>
        /// One of the site's stock parts, at <paramref name="scale"/> and <paramref name="yaw"/>.
        ///
        /// The part at <paramref name="source"/> is moved so that it lands on
        /// <paramref name="target"/>, turned by <paramref name="yaw"/> and scaled by
        /// <paramref name="scale"/>.
        /// </summary>
        internal MapExpansions.CopyDefinition Copy(string id, string template, Vector3 source, Vector3 target, float yaw, float scale = 1f)
        {
            // The position is target minus the turned, scaled offset of source from _pivot, so
            // adding that offset back lands exactly on target. With scale 1, yaw 0, source -
            // _pivot = (2, 0, 1) and target (5, 0, 5), At is (3, 0, 4). The copy is marked visual
            // only and not an obstacle; the kit's collision comes from Block boxes on separate
            // anchor copies.
            return new MapExpansions.CopyDefinition()
            {
                Id = id,
                Template = template,
                Frame = _property,
                Scale = scale,
                At = new(target - (Quaternion.Euler(0f, yaw, 0f) * (scale * (source - _pivot))), yaw + _yaw),

                IndependentMesh = true,
                VisualOnly = true,
                Obstacle = false
            };
        }

        /// <summary>
        /// As above, but with a full rotation <paramref name="turn"/> rather than a yaw.
        ///
        /// The tilt is expressed relative to the property's own yaw.
        /// </summary>
        internal MapExpansions.CopyDefinition Copy(string id, string template, Vector3 source, Vector3 target, Quaternion turn)
        {
            // At carries only the property's yaw, so turn is conjugated by that yaw to express it
            // in the property's turned axes. Unlike the yaw overload, this one sets no Scale and
            // does not scale source.
            Quaternion yaw = Quaternion.Euler(0f, _yaw, 0f);

            return new MapExpansions.CopyDefinition()
            {
                Id = id,
                Template = template,
                Frame = _property,
                At = new(target - (turn * (source - _pivot)), _yaw),
                Tilt = ((Quaternion.Inverse(yaw) * turn) * yaw).eulerAngles,

                IndependentMesh = true,
                VisualOnly = true,
                Obstacle = false
            };
        }

        /// <summary>
        /// The same copy, no longer visual only and sharing the template's mesh.
        /// </summary>
        internal static MapExpansions.CopyDefinition Loose(MapExpansions.CopyDefinition copy)
        {
            // The given definition itself is changed and returned, so every holder of that
            // reference sees the change.
            copy.VisualOnly = false;
            copy.IndependentMesh = false;
            return copy;
        }

        /// <summary>
        /// A copy of the anchor without its own mesh, to carry boxes, turned by
        /// <paramref name="yaw"/> about <paramref name="centre"/>.
        /// </summary>
        internal MapExpansions.CopyDefinition Turned(string id, Vector3 centre, float yaw)
        {
            // This is the offset rule of Copy with source and target both at centre, so centre is
            // the point the turn is about. With yaw 0 it reduces to At = _pivot, which is what
            // Boxes uses.
            MapExpansions.CopyDefinition copy = new()
            {
                Id = id,
                Template = _anchor,
                Frame = _property,

                OwnMesh = false,
                Obstacle = false,
                At = new(centre - (Quaternion.Euler(0f, yaw, 0f) * (centre - _pivot)), yaw + _yaw)
            };

            // Every anchor copy leaves out the paths passed to the constructor.
            foreach (string path in _anchorExclude)
                copy.Exclude.Add(path);

            return copy;
        }

        /// <summary>
        /// A box-carrying copy of the anchor, unturned.
        /// </summary>
        internal MapExpansions.CopyDefinition Boxes(string id) => Turned(id, _pivot, 0f);

        /// <summary>
        /// The folding table with a sheet of paper laid on its top, plus a block
        /// for its collision.
        /// </summary>
        internal void Table(
            MapExpansions.WorldStateDefinition state,
            string prefix,
            Vector3 at,
            float yaw)
        {
            // The table is placed at TableScale from FoldingTablePivot, so its source point lands
            // on at.
            state.Copies.Add(Copy(prefix + "-table", FoldingTable, FoldingTablePivot, at, yaw, TableScale));

            // Half extents of the collision block before turning; the boxes copy turns the block
            // and sheet about at by the table's yaw, so they stay aligned with it.
            const float halfX = 1.134f, halfZ = 0.549f;
            // 0.9 × 0.75 = 0.675, so with at.y = 0 the block reaches 0.675.
            float top = at.y + 0.9f * 0.75f;

            MapExpansions.CopyDefinition boxes = Turned(prefix + "-table-boxes", at, yaw);

            Block(boxes, prefix + "-table-block",
                at.x - halfX, at.y, at.z - halfZ, at.x + halfX, top, at.z + halfZ);

            // The sheet is 0.5 by 0.32 and 2 mm thick, starting 2 mm above the block's top so it
            // sits over the table top.
            Face(boxes, prefix + "-table-plan", "clipboard_paper_mat",
                at.x - 0.25f, top + 0.002f, at.z - 0.16f,
                at.x + 0.25f, top + 0.004f, at.z + 0.16f);

            state.Copies.Add(boxes);
        }

        /// <summary>
        /// A pallet of lumber with up to twelve planks stacked on its deck, plus a
        /// block for its collision.
        /// </summary>
        internal void Stock(
            MapExpansions.WorldStateDefinition state,
            string prefix,
            Vector3 at,
            float yaw,
            int planks)
        {
            // Placed at scale 1, so the pallet's source point lands on at.
            state.Copies.Add(Copy(prefix + "-pallet", Pallet, PalletPivot, at, yaw));

            MapExpansions.CopyDefinition boxes = Turned(prefix + "-pallet-boxes", at, yaw);

            // The block is 1.56 square and 0.55 high, centred on at and turned with the pallet by
            // the boxes copy.
            Block(boxes, prefix + "-pallet-block",
                at.x - 0.78f, at.y, at.z - 0.78f,
                at.x + 0.78f, at.y + 0.55f, at.z + 0.78f);

            state.Copies.Add(boxes);

            // Turns each plank's lateral offset so the stack follows the pallet's yaw.
            Quaternion yaw_ = Quaternion.Euler(0f, yaw, 0f);

            // Courses of four side by side along Z, each plank offset a little in X
            // so the stack does not look machine-laid.
            float[] across = { 0.015f, -0.025f, 0.005f, -0.01f, 0.03f, -0.015f,
                               0.01f, -0.03f, 0.02f, 0f, -0.02f, 0.025f };

            // At most twelve planks, one per across entry; zero or a negative count adds none.
            // Plank i sits in course i / 4 (integer division) and slot i % 4, and the slots lie at
            // Z offsets -0.1875, -0.0625, 0.0625 and 0.1875. For i = 5, course 1 and slot 1, the
            // offset is (-0.015, y, -0.0625) before turning, with y = 0.2 + 0.002 + 0.04 × 1.5 +
            // 0.002 + 0.005 = 0.269. Each plank is turned 90 degrees more than the pallet.
            for (int i = 0; i < Math.Min(planks, across.Length); i++)
                state.Copies.Add(Copy(
                    prefix + "-plank-" + i,
                    Plank,
                    PlankPivot,
                    at + (yaw_ * new Vector3(across[i], 0f, ((i % 4) - 1.5f) * 0.125f))
                       // The deck plus this course's rise, with a small step per
                       // course and per plank.
                       + new Vector3(0f, PalletDeck + 0.002f + PlankThickness
                           * (0.5f + (i / 4)) + ((i / 4) * 0.002f) + ((i % 4) * 0.005f), 0f),
                    90f + yaw));
        }

        /// <summary>A bucket standing at the given floor.</summary>
        internal void Bucket(MapExpansions.WorldStateDefinition state, string id, Vector3 floor, float yaw)
            => state.Copies.Add(Copy(id, Camp + "SM_Prop_Bucket_01", BucketPivot,
                floor - new Vector3(0f, BucketUprightDrop, 0f), yaw));

        /// <summary>
        /// The encampment's jerry can, its source point landing directly on floor with no height
        /// change.
        /// </summary>
        internal void JerryCan(MapExpansions.WorldStateDefinition state, string id, Vector3 floor, float yaw)
            => state.Copies.Add(Copy(id, Camp + "Jerry Can", JerryCanPivot, floor, yaw));

        /// <summary>
        /// The cinderblock, placed the same way as the jerry can.
        /// </summary>
        internal void Cinderblock(MapExpansions.WorldStateDefinition state, string id, Vector3 floor, float yaw)
            => state.Copies.Add(Copy(id, Camp + "Cinderblock (1)", CinderblockPivot, floor, yaw));

        /// <summary>Standing, as they are on the construction site.</summary>
        internal void Cone(MapExpansions.WorldStateDefinition state, string id, Vector3 floor)
            => state.Copies.Add(Copy(id, BuildSite + "TrafficCone/trafficcone",
                ConePivot, floor + new Vector3(0f, 0.2f, 0f), 0f));

        // The general stake: timber up to <paramref name="height"/> above
        // <paramref name="ground"/>, 4.4 cm square, sunk 10 cm.
        internal static void Stake(MapExpansions.CopyDefinition boxes, string id, Vector3 ground, float height = 0.6f)
            => Face(boxes, id, Timber,
                ground.x - 0.022f, ground.y - 0.10f, ground.z - 0.022f,
                ground.x + 0.022f, ground.y + height, ground.z + 0.022f);

        /// <summary>
        /// The same scatter as <see cref="Breakthrough.Rubble"/>, posed in the
        /// property's frame with its yaw added.
        /// </summary>
        internal void Rubble(
            MapExpansions.WorldStateDefinition state,
            string id,
            in WallSpec wall,
            float x,
            float z,
            float radius,
            int seed)
        {
            // Breakthrough.Rubble fills a fresh list with definitions based on _anchor and _pivot;
            // each is then reframed on the property here.
            List<MapExpansions.CopyDefinition> copies = [];
            Breakthrough.Rubble(copies, id, in wall, _anchor, _pivot, x, z, radius, seed);

            foreach (MapExpansions.CopyDefinition copy in copies)
            {
                // Only the frame and yaw change: the position chosen by Breakthrough.Rubble is
                // kept, and the property's yaw is added to each copy's own.
                copy.Frame = _property;
                copy.At = new(copy.At.Position, copy.At.Yaw + _yaw);

                // As in Turned, each rubble copy leaves out the constructor's exclusion paths.
                foreach (string path in _anchorExclude)
                    copy.Exclude.Add(path);

                state.Copies.Add(copy);
            }
        }

        /// <summary>
        /// Wood offcuts scattered about <c>(x, floor, z)</c> within
        /// <paramref name="radius"/>, in three copies each turned its own way.
        /// A third of the pieces are flat boards in <paramref name="flat"/>, the
        /// rest thicker sticks in <paramref name="thick"/>.
        /// </summary>
        internal void Offcuts(
            MapExpansions.WorldStateDefinition state,
            string id,
            float x,
            float floor,
            float z,
            float radius,
            int seed,
            string thick = Timber,
            string flat = Boards)
        {
            // Seeded, so the same seed and arguments give the same scatter.
            System.Random random = new(seed);
            float Between(float from, float to) => from + ((float)random.NextDouble() * (to - from));

            Vector3 at = new(x, floor, z);
            // Pieces per zone: radius 0.5 gives 7, while radius 0.1 gives 1 and is raised to 2.
            // The three zones give three times as many pieces in all.
            int per = Math.Max(2, (int)(radius * 14f));

            // Bottoms already used, so pieces that overlap in plan are kept apart
            // in height; and the tops already used.
            List<(float, float, float, float)> used = [];
            List<float> loafY = [];

            // Base heading in [0, 180) degrees. The zones add 0, 60 and 120 plus up to 10 either
            // way, so the three copies point in different directions.
            float north = Between(0f, 180f);

            for (int zone = 0; zone < 3; zone++)
            {
                float heading = north + (zone * 60f) + Between(-10f, 10f);

                // Each zone is a Turned anchor copy spun about the scatter centre, so the same
                // plan coordinates come out at a different angle in each zone.
                MapExpansions.CopyDefinition copy = Turned($"{id}-{zone}", at, heading);

                // Edge coordinates used in this zone. They start empty for each zone, while used
                // and loafY span all three.
                List<float> xs = [];
                List<float> zs = [];

                for (int piece = 0; piece < per; piece++)
                {
                    // 6.2831855 is 2π in float.
                    float angle = Between(0f, 6.2831855f);

                    // The square root of a uniform value spreads pieces evenly over the disc's
                    // area instead of crowding them at the centre.
                    float reach = radius * Mathf.Sqrt(Between(0f, 1f));
                    float px = x + (Mathf.Cos(angle) * reach), pz = z + (Mathf.Sin(angle) * reach);

                    // One chance in three of a wide, thin board in flat; otherwise a narrow,
                    // taller stick in thick.
                    bool brick = random.Next(3) == 0;

                    // spanX and spanZ are half extents: the box runs px ± spanX and pz ± spanZ, so
                    // a piece is 0.14 to 0.44 long.
                    float spanX = Between(0.07f, 0.22f);
                    float spanZ = brick ? Between(0.05f, 0.09f) : Between(0.022f, 0.035f);

                    // Pieces nearer the centre may lie a little higher.
                    float lift = Between(0f, (1f - (reach / radius)) * 0.06f);
                    // Thickness of 16 to 22 mm for boards and 40 to 55 mm for sticks, added to
                    // floor plus lift to give the top.
                    float height = brick ? Between(0.016f, 0.022f) : Between(PlankThickness, 0.055f);

                    // The piece's position as the turned copy will pose it.
                    Vector3 local = Quaternion.Euler(0f, heading, 0f) * new Vector3(px - x, 0f, pz - z);

                    // The bottom starts 8 mm below floor plus lift, and SinkApart moves it to a
                    // height that no overlapping piece in any zone uses. The plan position passed
                    // is the turned one, so overlaps are judged as the pieces will appear. The
                    // overlap radius is the piece's half diagonal.
                    float rest = SinkApart(used, floor - 0.008f + lift, floor, local.x, local.z, Mathf.Sqrt((spanX * spanX) + (spanZ * spanZ)));

                    // The top steps up 3 mm at a time until it is at least 2.5 mm from every top
                    // so far.
                    float y = Apart(loafY, floor + lift + height, 0.003f);

                    // Edges step outward, west and south down and east and north up, until each is
                    // at least 2.5 mm from the edges already used in this zone.
                    float west = Apart(xs, px - spanX, -0.003f), east = Apart(xs, px + spanX, 0.003f);
                    float south = Apart(zs, pz - spanZ, -0.003f), north_ = Apart(zs, pz + spanZ, 0.003f);

                    // The box is given in unturned coordinates around (x, z), and the copy's
                    // heading turns it.
                    Face(copy, "piece-" + piece, brick ? flat : thick, west, rest, south, east, y, north_);
                }

                state.Copies.Add(copy);
            }
        }

        /// <summary>
        /// <paramref name="value"/> moved, within a band around the floor, to the
        /// nearest height no overlapping piece already uses, and recorded as used.
        /// </summary>
        private static float SinkApart(List<(float, float, float, float)> used, float value, float floor, float x, float z, float reach)
        {
            // The search band runs from bedrock, 35 mm below floor, up to highest, the larger of
            // value and 2 mm below floor. A piece can therefore sink, but it never rises above
            // floor - 0.002 unless it started higher.
            float bedrock = floor - 0.035f;

            float highest = Math.Max(value, floor - 0.002f);
            // Fallback when no clear height turns up in 24 steps: value held inside the band.
            float settled = Mathf.Clamp(value, bedrock, highest);

            // A height is clear when every used piece either differs from it by 2.5 mm or more or
            // lies farther off in plan than the two radii together.
            bool Clear(float y) => !System.Linq.Enumerable.Any(used,
                u => Math.Abs(u.Item1 - y) < 0.0025f
                    && ((u.Item2 - x) * (u.Item2 - x)) + ((u.Item3 - z) * (u.Item3 - z)) < ((u.Item4 + reach) * (u.Item4 + reach)));

            // Below first, then above, in 3 mm steps.
            for (int i = 0; i < 24; i++)
            {
                // With floor 0 and value -0.008 the band is -0.035 to -0.002. If -0.008 is taken,
                // -0.011 is tried, then -0.005, then -0.014, and so on.
                float below = value - (i * 0.003f), above = value + (i * 0.003f);

                if (below >= bedrock && below <= highest && Clear(below)) { settled = below; break; }
                if (above >= bedrock && above <= highest && Clear(above)) { settled = above; break; }
            }

            // The chosen height is recorded even when it is the fallback, so later pieces avoid it
            // too.
            used.Add((settled, x, z, reach));
            return settled;
        }

        /// <summary>
        /// The first value from <c>value</c>, stepping by <c>step</c>, that is
        /// distinct from every one already used.
        /// </summary>
        private static float Apart(List<float> used, float value, float step)
        {
            // Every caller passes ±0.003. With used {0.05}, value 0.051 and step 0.003, the loop
            // moves to 0.054, which is 4 mm away, and stops.
            while (used.Any(u => Mathf.Abs(u - value) < 0.0025f))
                value += step;

            // Recorded, so later calls step away from it.
            used.Add(value);
            return value;
        }

        /// <summary>
        /// A box that renders with <paramref name="material"/> and also blocks,
        /// through a matching collision box.
        /// </summary>
        internal static void Solid(
            MapExpansions.CopyDefinition copy,
            string id,
            string material,
            float x1,
            float y1,
            float z1,
            float x2,
            float y2,
            float z2)
        {
            // The collision box shares the face's corners and takes the id with -collision
            // appended.
            Face(copy, id, material, x1, y1, z1, x2, y2, z2);
            Block(copy, id + "-collision", x1, y1, z1, x2, y2, z2);
        }

        /// <summary>Collision only.</summary>
        internal static void Block(
            MapExpansions.CopyDefinition copy,
            string id,
            float x1,
            float y1,
            float z1,
            float x2,
            float y2,
            float z2)
        {
            // A Block-kind box with no material; Table and Stock hang these on Turned anchor
            // copies.
            copy.Boxes.Add(new()
            {
                Id = id,
                Kind = MapExpansions.BoxKind.Block,
                Box = BoundsOf(x1, y1, z1, x2, y2, z2)
            });
        }

        internal static void Face(
            MapExpansions.CopyDefinition copy,
            string id,
            string material,
            float x1,
            float y1,
            float z1,
            float x2,
            float y2,
            float z2)
        {
            // A Surface-kind box painted with material at TileMetres 1. Face adds no collision box
            // of its own.
            copy.Boxes.Add(new()
            {
                Id = id,
                Kind = MapExpansions.BoxKind.Surface,
                Material = material,
                TileMetres = 1f,
                Box = BoundsOf(x1, y1, z1, x2, y2, z2)
            });
        }

        internal static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            // Corners may be given in any order: (2, 0, 0) and (1, 1, 1) give min (1, 0, 0) and
            // max (2, 1, 1).
            Bounds box = default;

            box.SetMinMax(
                new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Min(z1, z2)),
                new(Math.Max(x1, x2), Math.Max(y1, y2), Math.Max(z1, z2)));

            return box;
        }

        // Where each template sits in the game's scene.
        private static readonly Vector3 PalletPivot = new(-57.9526f, -0.348f, 143.1308f);
        private static readonly Vector3 PlankPivot = new(-131.62f, -3f, 69.53f);
        private static readonly Vector3 FoldingTablePivot = new(-142.02f, -3.9f, 50.01f);
        private static readonly Vector3 BucketPivot = new(-95.43f, -3.28f, 58.37f);
        private static readonly Vector3 JerryCanPivot = new(-95.21f, -4.05f, 58.92f);
        private static readonly Vector3 CinderblockPivot = new(-96.74f, -4.08f, 59.92f);
        private static readonly Vector3 ConePivot = new(-132.98f, -3.77f, 99.88f);
    }
}
