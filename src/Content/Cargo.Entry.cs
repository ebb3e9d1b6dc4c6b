/*
 * Builds box geometry for a broken gap in a wall. It makes two stepped stumps at the gap's ends,
 * low footings between them, timber headers and posts, and rubble piles held in separate copies.
 * Stump and footing pieces go through Part, which maps along-wall and across-wall coordinates onto
 * x or z according to WallSpec.AlongX, and then through Box. Box adds a rendered box and, for
 * solid pieces, a matching collision box. Shape variation comes from fixed offset tables indexed
 * by a seed, so the same seed gives the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapExpansions;
using UnityEngine;

namespace Based.Content;

/// <summary>
/// Low and High are the across-wall coordinates of the two faces (z when AlongX, x otherwise);
/// Course is the step that stump heights are rounded to.
/// </summary>
internal readonly record struct WallSpec(
    bool AlongX,
    float Low,
    float High,
    bool RoomOnHigh,
    float Floor,
    string Core,
    float CoreTile,
    string HighSkin,
    float HighTile,
    string LowSkin,
    float LowTile,
    string Panel,
    float PanelTop,
    float PanelTile,
    string Timber,
    float TimberTile,
    float Course = 0.075f);

internal static class Breakthrough
{
    /// <summary>
    /// These sum to 0.83, the length each stump covers. Stump indexes its ten-entry profile and
    /// drops tables by position, so a widths array passed to it can have at most ten entries.
    /// </summary>
    internal static readonly float[] StumpWidths = [0.09f, 0.07f, 0.1f, 0.06f, 0.08f, 0.11f, 0.07f, 0.09f, 0.06f, 0.1f];
    /// <summary>
    /// Stump pieces whose rounded height exceeds this also get a collision box.
    /// </summary>
    private const float BlockingRise = 0.4f;
    private const float SkinOffset = 0.012f;

    internal static void BrokenWall(
        CopyDefinition geometry,
        string id,
        in WallSpec wall,
        float start,
        float end,
        float startHeight,
        float endHeight)
    {
        // The seed is the sum of the id's character codes, so a given id always produces the same
        // gap. The end stump gets seed + 3 so the two sides differ.
        var seed = id.Sum(static c => (int)c);
        Stump(geometry, id + "-a", wall, start, 1, StumpWidths, startHeight, seed);
        Stump(geometry, id + "-b", wall, end, -1, StumpWidths, endHeight, seed + 3);
        Feet(geometry, id, wall, start, end, StumpWidths.Sum(), seed);
    }

    internal static void Stump(
        CopyDefinition geometry,
        string id,
        in WallSpec wall,
        float from,
        int direction,
        float[] widths,
        float height,
        int seed)
    {
        // Index 0 is the piece at from, at full height; later pieces step down towards the middle
        // of the gap.
        var profile = new[] { 1, .9f, .94f, .72f, .78f, .55f, .6f, .36f, .22f, .1f };
        var wear = new[] { .03f, -.04f, .02f, .05f, -.03f, 0, -.02f };
        var drops = new[] { .02f, .08f, .05f, .15f, .11f, .24f, .18f, .3f, .25f, .33f };
        var floor = wall.Floor;
        var course = wall.Course;
        var reached = from;
        var innerHeight = float.MaxValue;
        var outerHeight = float.MaxValue;

        for (var index = 0; index < widths.Length; index++)
        {
            var to = reached + (direction * widths[index]);
            var first = Math.Min(reached, to);
            var second = Math.Max(reached, to);
            // Example: height 2.4, wear .03 gives 2.472, which is 32.96 courses and rounds to 33 ×
            // 0.075 = 2.475. Max keeps every piece at least one course tall.
            var chosen = Math.Max(course, Mathf.Round(height * (profile[index] + wear[(index + seed) % wear.Length]) / course) * course);
            var top = floor + chosen;
            var name = id + "-" + index;
            Part(geometry, name, wall.Core, wall.CoreTile, wall, wall.Low, wall.High, first, second, floor, top, chosen > BlockingRise);
            // Running minimums keep the skins from rising again along the stump. Drops set each
            // skin below the core top so the broken core shows above it. The outer face reads
            // drops one or two entries ahead, depending on seed parity, clamped to the last entry.
            var innerStep = innerHeight = Math.Min(innerHeight, top - (height * drops[index]));
            var outerStep = outerHeight = Math.Min(outerHeight, top - (height * drops[Math.Min(index + 1 + (seed % 2), drops.Length - 1)]));
            // Skins within 3 cm of the floor are skipped.
            if (innerStep > floor + .03f)
                Part(geometry, name + "-room", wall.HighSkin, wall.HighTile, wall, wall.High, wall.High + SkinOffset, first, second, floor, innerStep, false);
            if (outerStep > floor + .03f)
                Part(geometry, name + "-outer", wall.LowSkin, wall.LowTile, wall, wall.Low - SkinOffset, wall.Low, first, second, floor, outerStep, false);
            // The panel is capped by PanelTop and by the skin on the room side. It sits 12–24 mm
            // out from that face, just beyond the skin.
            var panelTop = Math.Min(wall.RoomOnHigh ? innerStep : outerStep, wall.PanelTop);
            if (panelTop > floor + .03f)
            {
                if (wall.RoomOnHigh)
                    Part(geometry, name + "-panel", wall.Panel, wall.PanelTile, wall, wall.High + SkinOffset, wall.High + .024f, first, second, floor, panelTop, false);
                else
                    Part(geometry, name + "-panel", wall.Panel, wall.PanelTile, wall, wall.Low - .024f, wall.Low - SkinOffset, first, second, floor, panelTop, false);
            }

            reached = to;
        }
    }

    internal static void Feet(
        CopyDefinition geometry,
        string id,
        in WallSpec wall,
        float start,
        float end,
        float stumpLength,
        int seed)
    {
        // Footing lengths, gaps and heights cycle through these tables, offset by the seed.
        // Example: seed 0 gives a 0.16 foot rising 0.07, then a 0.12 gap.
        var preset = new[] { .16f, .09f, .2f, .12f, .18f, .07f, .14f, .1f };
        var joints = new[] { .12f, .26f, .08f, .34f, .17f, .4f, .14f };
        var depth = new[] { .07f, .03f, .1f, .05f, .08f, .02f, .06f };
        var reached = start + stumpLength;
        var index = 0;

        // Footings stop once less than 5 cm remains before the end stump. The last foot is clamped
        // so it never overlaps that stump.
        while (reached + .05f < end - stumpLength)
        {
            var foot = Math.Min(reached + preset[(index + seed) % preset.Length], end - stumpLength);
            var height = wall.Floor + depth[(index + seed) % depth.Length];
            // The inset from each face cycles through 0.006, 0.018 and 0.030.
            var outset = .006f + ((index % 3) * SkinOffset);
            Part(geometry, id + "-foot-" + index, wall.Core, wall.CoreTile, wall, wall.Low + outset, wall.High - outset, reached, foot, wall.Floor, height, false);
            reached = foot + joints[(index + seed) % joints.Length];
            index++;
        }
    }

    internal static void Header(
        CopyDefinition geometry,
        string id,
        in WallSpec wall,
        float x1,
        float y1,
        float z1,
        float x2,
        float y2,
        float z2,
        string idPrefix = "")
    {
        // Coordinates are passed straight through as world box corners, not mapped by Part.
        // Headers are always solid.
        Box(geometry, idPrefix + id, wall.Timber, wall.TimberTile, true, x1, y1, z1, x2, y2, z2);
    }

    internal static void Post(
        CopyDefinition geometry,
        string id,
        in WallSpec wall,
        float x,
        float z,
        float top,
        string idPrefix = "",
        float lift = 0)
    {
        // A solid post 12 cm square centred on x,z, running from the floor plus lift up to top.
        Box(geometry, idPrefix + id, wall.Timber, wall.TimberTile, true, x - .06f, wall.Floor + lift, z - .06f, x + .06f, top, z + .06f);
    }

    internal static void Rubble(
        ICollection<CopyDefinition> copies,
        string id,
        in WallSpec wall,
        string anchor,
        Vector3 anchorPoint,
        float x,
        float z,
        float radius,
        int seed)
    {
        // Each call makes three piles, each a copy of the anchor template turned by a random
        // angle. At is chosen so that the turn pivots about the pile origin rather than the anchor
        // point.
        var random = new System.Random(seed);
        float Between(float from, float to) => from + ((float)random.NextDouble() * (to - from));
        var origin = new Vector3(x, wall.Floor, z);
        var bottoms = new List<float>();
        var tops = new List<float> { wall.Floor };

        for (var pile = 0; pile < 3; pile++)
        {
            var turn = Between(0, 180);
            var copy = new CopyDefinition
            {
                Id = id + "-" + pile,
                Template = anchor,
                Frame = anchor,
                OwnMesh = false,
                Obstacle = false,
                At = new LocalPoint(
                    origin - (Quaternion.Euler(0, turn, 0) * (origin - anchorPoint)),
                    turn)
            };

            // For example, radius 0.3 gives 5 pieces per pile.
            var count = Math.Max(2, (int)(radius * 18));

            for (var index = 0; index < count; index++)
            {
                var angle = Between(0, Mathf.PI * 2);
                // The square root spreads pieces evenly over the disc's area instead of bunching
                // them at the centre.
                var distance = radius * Mathf.Sqrt(Between(0, 1));
                var px = x + (Mathf.Cos(angle) * distance);
                var pz = z + (Mathf.Sin(angle) * distance);
                // Pieces nearer the centre can sit higher, up to half the radius, which heaps the
                // pile.
                var bottom = wall.Floor + Between(0, (1 - (distance / radius)) * radius * 0.5f);
                // One piece in four is a thin skin flake, split evenly between the high and low
                // skins.
                var mark = random.Next(4) == 0;
                var principal = mark && random.Next(2) == 0;
                var material = !mark ? wall.Core : principal ? wall.HighSkin : wall.LowSkin;
                var tile = !mark ? wall.CoreTile : principal ? wall.HighTile : wall.LowTile;
                var across = Between(.05f, .12f);
                var depth = Between(.03f, .06f);
                var tall = mark ? SkinOffset : Between(.05f, .085f);

                // The bottom is lowered in 3 mm steps until it lies at least 3 mm from every
                // earlier bottom and its top lies at least 3 mm from every earlier top and from
                // the floor. The lists are shared by all three piles.
                while (bottoms.Exists(b => Math.Abs(b - bottom) < 0.003f) ||
                       tops.Exists(t => Math.Abs(t - (bottom + tall)) < 0.003f))
                    bottom -= 0.003f;

                bottoms.Add(bottom);
                tops.Add(bottom + tall);
                Box(copy, "piece-" + index, material, tile, false, px - across, bottom, pz - depth, px + across, bottom + tall, pz + depth);
            }

            copies.Add(copy);
        }
    }

    private static void Part(
        CopyDefinition geometry,
        string id,
        string material,
        float tile,
        in WallSpec wall,
        float low,
        float high,
        float start,
        float end,
        float bottom,
        float top,
        bool solid)
    {
        // The along-wall span (start..end) goes on x when AlongX, else on z, and the across-wall
        // span (low..high) takes the other axis.
        if (wall.AlongX)
            Box(geometry, id, material, tile, solid, start, bottom, low, end, top, high);
        else
            Box(geometry, id, material, tile, solid, low, bottom, start, high, top, end);
    }

    private static void Box(
        CopyDefinition geometry,
        string id,
        string material,
        float tile,
        bool solid,
        float x1,
        float y1,
        float z1,
        float x2,
        float y2,
        float z2)
    {
        // Corners are used as given, so callers pass the minimum corner first.
        var bounds = new Bounds();
        bounds.SetMinMax(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));
        geometry.Boxes.Add(new BoxDefinition
        {
            Id = id,
            Kind = BoxKind.Rendered,
            Material = material,
            TileMetres = tile,
            Box = bounds
        });
        // The collision box shares the rendered bounds and has "-collision" appended to its id.
        if (!solid) return;
        geometry.Boxes.Add(new BoxDefinition
        {
            Id = id + "-collision",
            Kind = BoxKind.Collision,
            Box = bounds
        });
    }
}

/// <summary>
/// An axis-aligned room rectangle on the floor plane with an optional label.
/// </summary>
internal readonly record struct PlanRoom(
    PlanRoomKind Kind,
    float MinX,
    float MinZ,
    float MaxX,
    float MaxZ,
    string? Label = null);
