using System;
using MapExpansions;
using UnityEngine;

namespace Based.Content.Bungalow;

/// <summary>
/// Builds the slope deck as two MapExpansions world states. "stilts" has only the beams and posts;
/// "complete" adds the boards, step, railings, grid tiles and navigation.
/// </summary>
public static class BungalowDeck
{
    // The MapExpansions frame the deck is built in.
    private const string Property = "@Properties/Bungalow";
    private const string Anchor = "@Properties/Bungalow/bungalow/PorchBeam";
    private const float PropertyYaw = 90f; // the bungalow property is turned 90 degrees
    private static readonly Vector3 PropertyPivot = new(-170f, -4f, 115.5f);
    private const float FenceAboveFloor = 0.7f;
    private const string Fence = "Map/Hyland Point/Region_Docks/Dark Market Area/Docks Warehouse/InteriorDisable/Mezzanine/docks mezzanine/FenceBars";
    private static readonly Vector3 FencePivot = new(-39.8f, 2.45f, 34.812f);
    private const string Boards = "wood planks medium brown mat";
    private const string Timber = "wood brown";

    public const string ExtensionId = "bungalow-deck";
    public const string StiltsState = "stilts";
    private const int GridIndex = 1;
    /// <summary>
    /// World coordinates of the deck: 6 m east-west by 10 m north-south, with the board tops at
    /// -3.7.
    /// </summary>
    private const float Top = -3.7f, West = -194f, East = -188f, South = 107.85f, North = 117.85f;
    private const int TileXMin = -5, TileXMax = 14, TileYMin = -36, TileYMax = -25;
    private const float BoardThickness = 0.05f;
    private const float BeamDepth = 0.2f;
    // Three beams run the whole depth of the deck.
    private static readonly float[] BeamX = { -193.8f, -191f, -188.2f };
    private const float StepOut = 0.4f, StepSouth = 110f, StepNorth = 116f, StepY = -3.85f;
    private const float FasciaBottom = -4.6f; // the rim board drops past the timber face (-3.7) to hide the seam
    private const float GuardHeight = 2f;
    /// <summary>
    /// Five posts per beam, 2.4 m apart.
    /// </summary>
    private static readonly float[] PostZ = { 108.05f, 110.45f, 112.85f, 115.25f, 117.65f };
    private const float RockX = -191.68f, RockZ = 117.07f; // the boulder cleared for the deck
    private static readonly Vector2 Tree = new(-191.03f, 112.67f); // pine cleared for the deck
    // The garden path from the deck's step toward the bungalow.
    private static readonly Vector2[] PathLine =
    {
        new(-187.65f, 111.60f), new(-186.60f, 111.95f), new(-185.30f, 112.05f), new(-184.10f, 111.70f),
        new(-183.00f, 111.25f), new(-181.50f, 110.95f), new(-179.80f, 111.05f), new(-178.10f, 111.45f), new(-176.40f, 111.40f),
    };
    private const float PathWidth = 1.5f;
    // How deep each beam line's posts reach; the slope falls toward the west.
    private static readonly float[] PostBottom = { -6.95f, -5.5f, -4.6f };
    private static bool _registered;

    public static void Register()
    {
        // The flag is set only after a successful registration, so a throw leaves it false and a
        // later call tries again.
        if (_registered) return;
        if (!MapExpansionsApi.Register(Create())) throw new InvalidOperationException("Based could not register the Bungalow deck; inspect the MapExpansions validation errors.");
        _registered = true;
    }

    public static ExpansionDefinition Create()
    {
        return new ExpansionDefinition
        {
            Id = "based_bungalow_deck", DisplayName = "Bungalow slope deck", Version = "1.0.0",
            Source = null!,
            WorldStates = { BuildState(StiltsState, false), BuildState("complete", true) },
        };
    }

    private static WorldStateDefinition BuildState(string id, bool finished)
    {
        WorldStateDefinition state = new() { Id = id };
        // The boulder where the deck goes; the other rocks stay.
        state.Rules.Add(new ObjectRule { Id = "rock", Name = "Rock4", Parent = "Rocks", Side = WorldSide.Both, Effect = ObjectEffect.SetInactive, Area = BoundsOf(RockX - 1.3f, -7f, RockZ - 1.3f, RockX + 1.3f, -3f, RockZ + 1.3f) });
        // And the pine under the deck.
        MapTrees.Remove(state, "pine", Tree.x, Tree.y);
        // The site kit stays only while the stilts stand.
        if (!finished) BungalowSiteProps.WestKit(state, "deck-kit", 8, 107);

        // The garden path back to the bungalow.
        GardenPath(state);

        if (finished)
        {
            // Clear the grass under and around the finished deck.
            state.Rules.Add(new ObjectRule { Id = "grass", Name = "", Side = WorldSide.Both, Effect = ObjectEffect.ClearTerrain, Area = BoundsOf(West - 0.3f, -20f, South - 0.3f, East + 0.7f, 20f, North + 0.3f) });
        }

        // The timber — modded meshes parented to the chosen property, so the palette and the tilted frame are right by construction.
        CopyDefinition timber = new()
        {
            Id = "deck-timber", Template = Anchor, Frame = Property, OwnMesh = false,
            Obstacle = false, Exclude = { "Colliders" },
            At = new LocalPoint(PropertyPivot, PropertyYaw),
        };
        // Beam tops sit BoardThickness below Top: -3.7 - 0.05 = -3.75. The 0.2 m beams then reach
        // down to -3.95.
        float beamTop = -3.75f, beamBottom = beamTop - BeamDepth;
        for (int i = 0; i < BeamX.Length; i++)
        {
            // Beams are 16 cm wide and stop 10 cm inside South and North, where the edge beams
            // close the gap.
            Solid(timber, "beam-" + i, Timber, BeamX[i] - 0.08f, beamBottom, 107.95f, BeamX[i] + 0.08f, beamTop, 117.75f);
            for (int j = 0; j < PostZ.Length; j++)
            {
                // Posts are 16 cm square and run from the beam line's PostBottom up to the beam
                // underside.
                Solid(timber, "post-" + i + "-" + j, Timber, BeamX[i] - 0.08f, PostBottom[i], PostZ[j] - 0.08f, BeamX[i] + 0.08f, beamBottom, PostZ[j] + 0.08f);
            }
        }
        // Edge beams along the south and north sides.
        Solid(timber, "beam-south", Timber, West, beamBottom, South, East, beamTop, 107.95f);
        Solid(timber, "beam-north", Timber, West, beamBottom, 117.75f, East, beamTop, North);

        if (finished)
        {
            // Boards with square ends out to the fascia faces, a fascia board dropping to -4.6 so the -3.7 board edges are hidden, the -3.85 step out front.
            Solid(timber, "boards", Boards, West - 0.18f, beamTop, South - 0.18f, East, Top, North + 0.18f);
            // The east fascia is split around the step: 107.67 to 110 and 116 to 118.03. It stops
            // 3 mm under the board top.
            Face(timber, "fascia-south", Timber, East, FasciaBottom, 107.67f, East + 0.03f, Top - 0.003f, StepSouth);
            Face(timber, "fascia-north", Timber, East, FasciaBottom, StepNorth, East + 0.03f, Top - 0.003f, North + 0.18f);
            Face(timber, "step-riser", Timber, East, StepY, StepSouth, East + 0.03f, Top, StepNorth);
            // The step is 0.4 m deep and 6 m wide. It runs from the fascia bottom up to -3.85, 15
            // cm below the boards.
            Solid(timber, "step", Boards, East, FasciaBottom, StepSouth, East + StepOut, StepY, StepNorth);

            // Railings on the west, south and north sides; the east stays open to the step.
            const float railY = -3f;
            // The west run drops both end posts. The south run keeps both, and the north run's
            // defaults keep both too. Runs along X stop 11 cm short of East.
            FenceRun(state, timber, "west", false, West - 0.07f, South - 0.07f, North + 0.07f, railY, false, false);
            FenceRun(state, timber, "south", true, South - 0.07f, West - 0.07f, East - 0.11f, railY, true, true);
            FenceRun(state, timber, "north", true, North + 0.07f, West - 0.07f, East - 0.11f, railY);

            // The deck's tiles join the bungalow's grid, and the navmesh is rebuilt over it.
            PropertyExtensionDefinition grid = new() { Id = ExtensionId, PropertyCode = "bungalow", GridIndex = GridIndex };
            // The inclusive ranges give 20 x 12 = 240 tiles.
            for (int x = TileXMin; x <= TileXMax; x++) for (int y = TileYMin; y <= TileYMax; y++) grid.Tiles.Add(new GridCoordinate(x, y));
            grid.Bounds.Add(BoundsOf(West, Top - 0.3f, South, East + StepOut, Top + 3f, North));
            state.PropertyExtensions.Add(grid);
            state.NavigationBounds = BoundsOf(West - 0.2f, Top - 0.4f, South - 0.2f, East + 1f, -1f, North + 0.2f);
            state.NavigationAgents.AddRange(new[] { "Humanoid", "Ignore Costs", "Employee" });
            // The ground in front of the step is marked as existing floor, from 0.5 to 2 m east of
            // the deck edge and from -4.2 up to -3.75.
            state.NavigationExistingFloor.Add(BoundsOf(East + 0.5f, beamBottom - 0.25f, South - 0.2f, East + 2f, Top - 0.05f, North + 0.2f));
            // One probe sits on the ground before the step, one on the boards just behind it, and
            // one in each west corner.
            state.NavigationProbes.Add(new Vector3(East + 1.5f, Top - 0.3f, (StepSouth + StepNorth) / 2));
            state.NavigationProbes.Add(new Vector3(East - 0.8f, Top, (StepSouth + StepNorth) / 2));
            state.NavigationProbes.Add(new Vector3(West + 0.7f, Top, South + 0.65f));
            state.NavigationProbes.Add(new Vector3(West + 0.7f, Top, North - 0.65f));
        }

        // Added last, after FenceRun has put its guard boxes on the same copy.
        state.Copies.Add(timber);
        return state;
    }

    // A railing run of world fence copies at 2.5 m pitch, plus an obstacle box along the whole run.
    private static void FenceRun(WorldStateDefinition state, CopyDefinition geometry, string id, bool alongX, float cross, float start, float end, float railY = -3f, bool startPost = true, bool endPost = true)
    {
        // The 1 mm tolerance keeps an exact multiple of 2.5 m from losing a bay to rounding.
        // Example: the south run from -194.07 to -188.11 is 5.96 m, giving 2 full bays, a 0.96 m
        // tail and 3 rails.
        int bays = (int)((end - start + 0.001f) / 2.5f);
        float tail = (end - start) - bays * 2.5f;
        // A tail no longer than a board's thickness gets no rail of its own.
        bool partial = tail > BoardThickness;
        int count = partial ? bays + 1 : bays;
        for (int r = 0; r < count; r++)
        {
            bool last = r == count - 1;
            // Every rail is 2.5 m long and centred on along. The last one is set back to finish at
            // end, so a short last bay overlaps the rail before it.
            float along = (last ? end - 2.5f : start + r * 2.5f) + 1.25f;
            // A shortened last bay is pushed 4 mm off the line so it doesn't coincide with the rail before it.
            float off = cross + (last && partial ? 0.004f : 0f);
            Vector3 stick = alongX ? new Vector3(along, railY, off) : new Vector3(off, railY, along);
            CopyDefinition rail = Copy(id + "-rail-" + r, Fence, FencePivot, stick, alongX ? 90 : 0);
            // The last rail of a short run loses its start post, which would stand inside the
            // previous rail.
            if (last && partial || (r == 0 && !startPost)) rail.Exclude.Add("FencePost");
            // On the last rail, FencePost.004 stays only when endPost is set. On the rail before a
            // short last bay, it stays only when the tail is 1 m or more.
            if (last ? !endPost : !(partial && r == count - 2 && tail >= 1f)) rail.Exclude.Add("FencePost.004"); // the next rail brings the shared post
            state.Copies.Add(rail);
        }
        // An obstacle box along the run, up to guard height above the boards.
        geometry.Boxes.Add(new BoxDefinition { Id = id + "-guard", Kind = BoxKind.Obstacle, Box = alongX ? BoundsOf(start, Top, cross - 0.07f, end, Top + GuardHeight, cross + 0.07f) : BoundsOf(cross - 0.07f, Top, start, cross + 0.07f, Top + GuardHeight, end) });
    }

    // A timber face plus its own collision box.
    private static void Solid(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        Face(copy, id, material, x1, y1, z1, x2, y2, z2);
        copy.Boxes.Add(new BoxDefinition { Id = id + "-collision", Kind = BoxKind.Obstacle, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
    }

    private static void Face(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        // Board faces tile at 2 m; all other timber tiles at 1 m.
        copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Face, Material = material, TileMetres = material == Boards ? 2f : 1f, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
    }

    // A visual-only copy of a world object, placed so its source point lands on the target in the property's frame.
    private static CopyDefinition Copy(string id, string template, Vector3 source, Vector3 target, float yaw)
    {
        // The source point's offset from PropertyPivot is turned by yaw and subtracted from the
        // target, so the source point lands on the target. The copy's yaw adds PropertyYaw.
        return new CopyDefinition { Id = id, Template = template, Frame = Property, At = new LocalPoint(target - Quaternion.Euler(0, yaw, 0) * (source - PropertyPivot), yaw + PropertyYaw), IndependentMesh = true, VisualOnly = true, Obstacle = false };
    }

    // Clears the ground along the path and paints it with gravel.
    private static void GardenPath(WorldStateDefinition state)
    {
        float minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (Vector2 p in PathLine) { minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y); }
        float w = PathWidth;
        // The cleared box runs from the first point's X to the last point's, so PathLine must run
        // west to east. It is padded by the path width in Z only.
        state.Rules.Add(new ObjectRule { Id = "garden-path", Name = "", Side = WorldSide.Both, Effect = ObjectEffect.ClearTerrain, Area = BoundsOf(PathLine[0].x, -20, minZ - w, PathLine[^1].x, 20, maxZ + w) });
        ObjectRule gravel = new() { Id = "garden-path-gravel", Name = "", Side = WorldSide.Both, Effect = ObjectEffect.PaintTerrainPath, PaintLayer = "Terrain_Gravel", PaintStrength = 1f, PaintWidth = PathWidth };
        gravel.PaintPath.AddRange(PathLine);
        state.Rules.Add(gravel);
    }

    private static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        // SetMinMax does not sort its corners, so every caller passes the smaller coordinate
        // first.
        Bounds b = new();
        b.SetMinMax(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));
        return b;
    }
}
