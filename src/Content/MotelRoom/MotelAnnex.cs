/*
 * Defines the motel annex as one MapExpansions expansion with eight world states, each built on
 * its own by BuildState from a stage number (0 to 4) and a cellar level (0 to 3). BuildState adds
 * removals, hides, moves and grass clearing, then the stage's helpers. Most new geometry goes into
 * one "annex-shell" box copy, which is appended only after every helper has filled it. Copied
 * motel pieces are placed through Shifted, at PropertyPivot plus UnitShift with PropertyYaw, and
 * their cut boxes are given in the template's unshifted coordinates. Register must run before the
 * expansion exists; it registers Create's definition once and then initialises MotelDoors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapExpansions;
using UnityEngine;

namespace Based.Content.MotelRoom;

/// <summary>Builds the motel room's annex in stages: felling, clearing, foundation, walls and the
/// finished unit, plus the cellar stages that follow the finished unit.</summary>
public static class MotelAnnex
{
    /// <summary>
    /// Id of the property extension that Finish adds for the finished unit.
    /// </summary>
    public const string ExtensionId = "motel-annex";

    /// <summary>
    /// Ids of the five build stages; Create passes them with stages 0 to 4, while the three cellar
    /// states use literal ids.
    /// </summary>
    public const string FellingState = "felling";
    public const string ClearingState = "clearing";
    public const string FoundationState = "foundation";
    public const string WallsState = "walls";
    public const string CompleteState = "complete";

    /// <summary>
    /// Scene paths are built by concatenation: Room extends Property, and Unit extends Room; Motel
    /// is the map path for the motel's own scenery.
    /// </summary>
    private const string Property = "@Properties/MotelRoom";
    private const string Room = Property + "/MotelRoom/";
    private const string Unit = Room + "Motel Unit/Motel unit/";
    private const string Motel = "Map/Hyland Point/Region_Northtown/Motel/";
    private const string Anchor = Room + "Step";
    /// <summary>
    /// Yaw used for every copy made by Shifted and for the site table.
    /// </summary>
    private const float PropertyYaw = 90f;

    /// <summary>
    /// World-space extents of the annex room; Floor matches the top of the pad in Base and DeckTop,
    /// and East holds the same value as EastFace.
    /// </summary>
    internal const float Floor = 0.72f;
    internal const float Ceiling = 3.52f;
    internal const float West = -73.89f;
    private const float East = -67.893f;
    private const float South = 75.94f;
    private const float North = 80.69f;
    internal const float EastFace = -67.893f;
    internal const float NorthFace = 80.94f;
    /// <summary>
    /// Outer edges of the pad, the same x and z as the stakes in Clearing and the base block in
    /// Base.
    /// </summary>
    private const float WestOut = -74.23f;
    private const float EastOut = -67.79f;
    private const float SouthOut = 74.97f;
    internal const float BandWest = -74.3038f;
    /// <summary>
    /// The deck spans x -68.13 to -65.53, so its east edge lines up with OfficeWall.
    /// </summary>
    private const float DeckWest = -68.13f;
    private const float DeckEast = -65.53f;
    private const float DeckTop = 0.72f;
    private const float OfficeWall = -65.53f;
    private const float OfficeSouth = 74f;
    /// <summary>
    /// The door opening in the east wall, z 76.6 to 77.65 and up to 2.81, the same figures Studs
    /// uses as literals for the header and the split sill.
    /// </summary>
    private const float DoorSouth = 76.6f;
    private const float DoorNorth = 77.65f;
    private const float DoorTop = 2.81f;
    /// <summary>
    /// The breakthrough into the room is 1.5 m wide (-69.893 to -68.393) and 3 m high; the end wall
    /// it passes through runs from NorthFace 80.94 to RoomWall 81.66, 0.72 m thick.
    /// </summary>
    internal const float GapWest = -69.893f;
    internal const float GapEast = -68.393f;
    internal const float GapTop = 3f;
    internal const float RoomWall = 81.66f;

    /// <summary>
    /// Material names handed to SiteKit for solids, faces and trim.
    /// </summary>
    private const string Concrete = "concrete_grey2";
    private const string Plinth = "Brick";
    private const string Plaster = "Plaster1";
    private const string Trim = "wood_mediumbrown";
    private const string Wallpaper = "wallpaper light yellow";

    /// <summary>
    /// Inclusive tile ranges: 10 columns by 12 rows, 120 tiles when no cellar removes any.
    /// </summary>
    private const int GridIndex = 0;
    private const int TileXMin = 0;
    private const int TileXMax = 9;
    private const int TileYMin = 0;
    private const int TileYMax = 11;

    public const string SwitchId = "annex-switch";

    /// <summary>
    /// Set only after a successful registration, so a failed Register leaves it false and a later
    /// call tries again.
    /// </summary>
    private static bool _registered;

    private const float PathWidth = 1.8f;
    private const string FrankSpotPath = "@Managers/@NPCs/NPC Containers/Frank/Bush spot";
    /// <summary>
    /// With the cellar, column 0 keeps only rows 8, 9 and 10 (above 7 and below 11).
    /// </summary>
    private const int CellarRowEnd = 7;
    private const int CellarRowEast = 11;

    /// <summary>
    /// Origin for all copies; each copy sits at this pivot plus its own shift.
    /// </summary>
    private static readonly Vector3 PropertyPivot = new Vector3(-70f, 0f, 84f);

    /// <summary>
    /// Shared by all states; Kit.Boxes and the prop helpers (table, bucket, stock, cones, offcuts,
    /// rubble) all go through it.
    /// </summary>
    private static readonly SiteKit Kit = new SiteKit(
        Property,
        Anchor,
        PropertyPivot,
        PropertyYaw,
        new[] { "Cube", "Cube (1)", "Quad", "Quad (1)" });

    /// <summary>
    /// Moves copied room pieces 5.72 m towards lower z, from the room onto the annex.
    /// </summary>
    private static readonly Vector3 UnitShift = new Vector3(0f, 0f, -5.72f);

    /// <summary>
    /// Wall description passed to every Breakthrough stump, feet, header, post and rubble call in
    /// the rough opening.
    /// </summary>
    private static readonly WallSpec EndWall = new WallSpec(
        true, NorthFace, RoomWall, true, Floor, Plinth, 1f, Wallpaper, 1f, Wallpaper, 1f, Trim,
        0.82000005f, 1f, "wood brown", 1f, 0.075f);

    /// <summary>
    /// The Breakthrough widths scaled to 32 percent; their sum is passed to Feet as the total
    /// width.
    /// </summary>
    internal static readonly float[] StumpWidths = Based.Content.Breakthrough.StumpWidths.Select(w => w * 0.32f).ToArray();

    /// <summary>
    /// Grid origin on the annex floor at its north edge (z equals North), 1 mm above Floor.
    /// </summary>
    private static readonly Vector3 GridOrigin = new Vector3(-73.643f, 0.721f, 80.69f);

    /// <summary>
    /// Same footprint as West to East and South to NorthFace, but its floor starts at 0.4 below the
    /// pad top.
    /// </summary>
    public static readonly UnityEngine.Bounds Annex = SiteKit.BoundsOf(-73.89f, 0.4f, 75.94f, -67.893f, 3.52f, 80.94f);

    /// <summary>
    /// One box on the room side of the end wall, from RoomWall 81.66 to 82.9.
    /// </summary>
    public static readonly IReadOnlyList<UnityEngine.Bounds> KeepClear = new[]
    {
        SiteKit.BoundsOf(-72f, 0.72f, 81.66f, -67.9f, 3.52f, 82.9f),
    };

    /// <summary>Positions of the pines standing on the annex site.</summary>
    internal static readonly Vector2[] Pines =
    {
        new Vector2(-75.36f, 76.11f),
        new Vector2(-76.57f, 79.18f),
        new Vector2(-68.39f, 74.51f),
        new Vector2(-73.64f, 73.36f),
    };

    /// <summary>The pine that stood on the site table until felled.</summary>
    internal static readonly Vector2 TablePine = new Vector2(-67.93f, 70.55f);

    /// <summary>
    /// Polyline for the dirt paint in WornPath, starting at the office's south line (z 74) and
    /// heading to lower z.
    /// </summary>
    private static readonly Vector2[] PathLine =
    {
        new Vector2(-66.88f, 74f),
        new Vector2(-66.95f, 72.6f),
        new Vector2(-66.85f, 71f),
        new Vector2(-66.6f, 69.6f),
        new Vector2(-66.3f, 67.8f),
    };

    /// <summary>
    /// Offset applied to the optional NPC spot move in FrankSpot.
    /// </summary>
    private static readonly Vector3 FrankSpotShift = new Vector3(1f, 0f, -4.2f);

    public static void Register()
    {
        // A second call does nothing, so MotelDoors.Init also runs only once.
        if (_registered)
        {
            return;
        }

        // Builds a fresh definition each time; on failure the exception leaves MotelDoors
        // uninitialised and the flag false.
        if (!MapExpansionsApi.Register(Create()))
        {
            throw new InvalidOperationException("Based could not register the motel annex; inspect the MapExpansions validation errors.");
        }

        // Runs only after the expansion registered successfully.
        MotelDoors.Init();
        _registered = true;
    }

    public static MapExpansions.ExpansionDefinition Create()
    {
        // The three cellar states all use stage 4, so each contains the full finished unit plus
        // cellar levels 1 to 3; only "cellar" (level 3) gets the finished opening and cellar cuts.
        return new MapExpansions.ExpansionDefinition
        {
            Id = "based_motel_annex",
            DisplayName = "Motel annex",
            Version = "1.0.0",
            Source = null,
            WorldStates =
            {
                BuildState(FellingState, 0),
                BuildState(ClearingState, 1),
                BuildState(FoundationState, 2),
                BuildState(WallsState, 3),
                BuildState(CompleteState, 4),
                BuildState("cellar-dig", 4, 1),
                BuildState("cellar-shell", 4, 2),
                BuildState("cellar", 4, 3),
            },
        };
    }

    /// <summary>One world state of the annex: stage 0 fells, 1 clears, 2 lays the pad and studs,
    /// 3 stands the walls and 4 finishes the unit; cellar 1 to 3 adds the cellar stages.</summary>
    private static MapExpansions.WorldStateDefinition BuildState(string id, int stage, int cellar = 0)
    {
        var state = new MapExpansions.WorldStateDefinition { Id = id };
        // The table pine is removed in every state, including felling.
        Bungalow.MapTrees.Remove(state, "pine-table", TablePine.x, TablePine.y);
        // The work table stays through stages 0 to 3; the finished and cellar states, all stage 4,
        // drop it.
        if (stage < 4)
        {
            SiteTable(state);
        }

        // Felling ends here, with only the table pine gone and the table placed; no shell copy is
        // added.
        if (stage == 0)
        {
            return state;
        }

        // From clearing onward the four site pines are removed, with ids pine-0 to pine-3.
        for (var i = 0; i < Pines.Length; i++)
        {
            Bungalow.MapTrees.Remove(state, "pine-" + i, Pines[i].x, Pines[i].y);
        }

        // Hides shrubs named Shrub under Bushes inside a box on the west part of the site.
        state.Rules.Add(new ObjectRule
        {
            Id = "shrub",
            Name = "Shrub",
            Parent = "Bushes",
            Side = WorldSide.Server,
            Effect = ObjectEffect.Hide,
            Area = SiteKit.BoundsOf(-74.03f, -2f, 75.07f, -71.55f, 3f, 77.47f),
        });

        // Moves the skip bin 0.5 m in x and 7.5 m towards lower z.
        state.Moves.Add(new ObjectMoveDefinition
        {
            Id = "skip-bin",
            Path = Motel + "Skip bin",
            Offset = new Vector3(0.5f, 0f, -7.5f),
        });

        // The y range of -20 to 20 reaches any terrain height, so grass is cleared across the
        // whole footprint up to North.
        state.Rules.Add(new ObjectRule
        {
            Id = "grass",
            Name = SiteKit.Any,
            Side = WorldSide.Server,
            Effect = ObjectEffect.ClearGrass,
            Area = SiteKit.BoundsOf(-74.7f, -20f, 73.6f, -65.53f, 20f, North),
        });

        // Box copy that the stage helpers and MotelCellar.Add fill; it is added to the state only
        // at the end of this method.
        var shell = Kit.Boxes("annex-shell");
        // Stage 1 marks out the lot, stage 2 lays the pad and frame, and stages 3 and 4 copy the
        // unit and cut the opening; the cellar flag is true only for cellar level 3.
        if (stage == 1)
        {
            Clearing(state, shell);
        }
        else if (stage == 2)
        {
            Base(state, shell);
            Studs(shell);
        }
        else
        {
            UnitCopies(state, shell, cellar == 3);
            Breakthrough(state, shell, stage, cellar);
        }

        // Navigation and the NPC spot move begin once the pad exists.
        if (stage >= 2)
        {
            Navigation(state, stage, cellar == 3);
            FrankSpot(state);
        }

        if (cellar > 0)
        {
            MotelCellar.Add(state, shell, cellar);
        }

        // Only stage 4 adds the finish, the worn path and the ladder, raised 0.12 m and moved 2.4
        // m towards lower z.
        if (stage == 4)
        {
            Finish(state, cellar == 3);
            WornPath(state);
            state.Moves.Add(new ObjectMoveDefinition
            {
                Id = "roof-ladder",
                Path = Motel + "Functional Ladder",
                Offset = new Vector3(0f, 0.12f, -2.4f),
            });
        }

        state.Copies.Add(shell);
        return state;
    }

    /// <summary>The work table with a bucket and a jerry can beside it, until the unit is finished.</summary>
    private static void SiteTable(MapExpansions.WorldStateDefinition state)
    {
        // Table at the property yaw; the bucket and can take their own yaws of 20 and 75.
        Kit.Table(state, "annex-kit", new Vector3(-67f, 0f, 71.6f), PropertyYaw);
        Kit.Bucket(state, "annex-kit-bucket", new Vector3(-66.45f, 0f, 70.35f), 20f);
        Kit.JerryCan(state, "annex-kit-can", new Vector3(-67.85f, 0f, 70.55f), 75f);
    }

    /// <summary>The cleared lot: boundary stakes, string run between them, a stock of material and
    /// two cones.</summary>
    private static void Clearing(
        MapExpansions.WorldStateDefinition state,
        MapExpansions.CopyDefinition geometry
    )
    {
        // Stakes at the corners and midpoints of the pad outline; their x and z match WestOut,
        // EastOut, SouthOut and the pad's north edge 80.67.
        SiteKit.Stake(geometry, "stake-sw", new Vector3(-74.23f, -0.3f, 74.97f), 0.6f);
        SiteKit.Stake(geometry, "stake-w", new Vector3(-74.23f, -0.32f, 76.6f), 0.6f);
        SiteKit.Stake(geometry, "stake-nw", new Vector3(-74.23f, 0f, 80.670006f), 0.6f);
        SiteKit.Stake(geometry, "stake-s", new Vector3(-71f, 0f, 74.97f), 0.6f);
        SiteKit.Stake(geometry, "stake-se", new Vector3(-67.79f, 0f, 74.97f), 0.6f);
        SiteKit.Stake(geometry, "stake-ne", new Vector3(-67.79f, 0f, 80.670006f), 0.6f);

        // Each string is a face 4 mm thick at 0.25 m height, along the south and east lines
        // between the stakes.
        var chain = "metal light black";
        SiteKit.Face(geometry, "string-s", chain, -74.21001f, 0.25f, 74.968f, -67.81f, 0.254f, 74.972f);
        SiteKit.Face(geometry, "string-e", chain, -67.792f, 0.25f, 74.99f, -67.788f, 0.254f, 80.65f);

        // Eight pieces of stock beside the south line.
        Kit.Stock(state, "annex-stock", new Vector3(-71.9f, -0.02f, 74.15f), 0f, 8);
        Kit.Cone(state, "annex-cone-0", new Vector3(-65.9f, 0f, 73.4f));
        Kit.Cone(state, "annex-cone-1", new Vector3(-66.5f, 0f, 78.7f));
    }

    /// <summary>The concrete pad with its two steps, and offcuts lying on it.</summary>
    private static void Base(
        MapExpansions.WorldStateDefinition state,
        MapExpansions.CopyDefinition geometry
    )
    {
        // The pad runs from 0.8 m below ground up to Floor 0.72; each step rises 0.24 (0.24, 0.48,
        // then the pad), spanning z 76.45 to 77.8 across the door's 76.6 to 77.65.
        SiteKit.Solid(geometry, "base", Concrete, -74.23f, -0.8f, 74.97f, -67.79f, 0.72f, 80.670006f);
        SiteKit.Solid(geometry, "step-upper", Concrete, -67.79f, -0.1f, 76.45f, -67.3f, 0.48f, 77.8f);
        SiteKit.Solid(geometry, "step-lower", Concrete, -67.3f, -0.1f, 76.45f, -66.5f, 0.24f, 77.8f);

        // 144 offcuts scattered from the given point on top of the pad.
        Kit.Offcuts(state, "annex-offcuts", -73f, 0.72f, 79.6f, 0.4f, 144, "wood brown", "wood planks medium brown mat");
    }

    /// <summary>The timber frame: sills, heads, the door header and the studs of the west, south and
    /// east walls.</summary>
    private static void Studs(MapExpansions.CopyDefinition geometry)
    {
        // Sills run from Floor to 0.8 and heads from 3.44 to Ceiling; the studs fill the height
        // between them.
        SiteKit.Face(geometry, "sill-w", "wood brown", -74.119995f, 0.72f, 75.69f, -74f, 0.8f, 80.590004f);
        SiteKit.Face(geometry, "head-w", "wood brown", -74.119995f, 3.44f, 75.69f, -74f, Ceiling, 80.590004f);
        SiteKit.Face(geometry, "sill-s", "wood brown", -74f, 0.72f, 75.69f, -67.9115f, 0.8f, 75.81f);
        SiteKit.Face(geometry, "head-s", "wood brown", -74f, 3.44f, 75.69f, -67.9115f, Ceiling, 75.81f);
        // The east sill is split at 76.596 and 77.654, so nothing lies across the door opening.
        SiteKit.Face(geometry, "sill-e-south", "wood brown", -67.9115f, 0.71500003f, 75.69f, -67.793f, 0.8f, 76.596f);
        SiteKit.Face(geometry, "sill-e-north", "wood brown", -67.9115f, 0.71500003f, 77.654f, -67.793f, 0.8f, 80.590004f);
        SiteKit.Face(geometry, "head-e", "wood brown", -67.9115f, 3.44f, 75.69f, -67.791504f, Ceiling, 80.590004f);

        // The header over the door opening in the east wall.
        SiteKit.Face(geometry, "header-e", "wood brown", -67.9065f, 2.81f, 76.6f, -67.7965f, 3.44f, 77.65f);

        // Each stud is 45 mm wide, centred on its listed position; i++ numbers the ids from 0.
        var i = 0;
        foreach (var y in new[] { 75.75f, 76.9f, 78f, 79.1f, 80.3f })
        {
            SiteKit.Face(geometry, "stud-w-" + i++, "wood brown", -74.115f, 0.8f, y - 0.0225f, -74.005f, 3.44f, y + 0.0225f);
        }

        i = 0;
        foreach (var x in new[] { -72.8f, -71.6f, -70.4f, -69.2f })
        {
            SiteKit.Face(geometry, "stud-s-" + i++, "wood brown", x - 0.0225f, 0.8f, 75.695f, x + 0.0225f, 3.44f, 75.805f);
        }

        i = 0;
        foreach (var y in new[] { 76.5775f, 77.6725f, 78.9f, 80.3f })
        {
            // The two door studs sit exactly at the opening's edges (76.5775 + 0.0225 = 76.6,
            // 77.6725 - 0.0225 = 77.65) and start at the pad rather than the sill; the test
            // compares exact literals, so editing either position means editing both places.
            var from = y == 76.5775f || y == 77.6725f ? 0.72f : 0.8f;
            SiteKit.Face(geometry, "stud-e-" + i++, "wood brown", -67.9065f, from, y - 0.0225f, -67.7965f, 3.44f, y + 0.0225f);
        }
    }

    /// <summary>The unit copied from the motel room and shifted onto the annex: its shell, end wall,
    /// rockbed, interior, curtains, step and colliders, plus the deck, porch, end cap and plinths.</summary>
    private static void UnitCopies(
        MapExpansions.WorldStateDefinition state,
        MapExpansions.CopyDefinition geometry,
        bool cellar
    )
    {
        // Cut boxes in the copied template's unshifted coordinates; annexGap at z 86.3 to 87.1
        // lands at 80.58 to 81.38 once the -5.72 shift is applied.
        var annexWallDamage = SiteKit.BoundsOf(-65.53f, -1f, 79.72f, -63f, 7f, 84.54f);
        var annexInterior = SiteKit.BoundsOf(-66.03f, 0.716f, 79.72f, -65.53f, 3.5745f, 83.77f);
        var annexGap = SiteKit.BoundsOf(GapWest, 0.725f, 86.3f, GapEast, 3f, 87.1f);

        var annexUnit = Shifted("annex-unit", Unit + "Motel_Unit1", UnitShift);
        annexUnit.Cuts.Add(annexWallDamage);
        annexUnit.Cuts.Add(annexInterior);
        annexUnit.Cuts.Add(annexGap);
        if (cellar)
        {
            // The cellar's world boxes are moved into template coordinates before cutting.
            annexUnit.Cuts.Add(InTemplate(MotelCellar.SlotCutLining));
            annexUnit.Cuts.Add(InTemplate(MotelCellar.AnnexAirCut));
        }

        state.Copies.Add(annexUnit);

        // The graffiti and rockbed corner are excluded here because they are copied separately, as
        // annex-graffiti and annex-rockbed.
        var annexEnd = Shifted("annex-end", Motel + "Motel_Side_Left", UnitShift);
        annexEnd.Exclude.Add("Graffiti (1)");
        annexEnd.Exclude.Add("Rockbed_Corner");
        annexEnd.Cuts.Add(annexWallDamage);
        annexEnd.Cuts.Add(annexInterior);
        annexEnd.Cuts.Add(SiteKit.BoundsOf(-65.75f, -0.5f, 80.57f, -65.53f, 0.76f, 80.92f));
        // World z is turned into template z by subtracting UnitShift.z: 75.58 - (-5.72) = 81.30,
        // giving a slab 2 cm deep from 81.30 to 81.32.
        annexEnd.Cuts.Add(SiteKit.BoundsOf(-76f, -2f, 75.58f - UnitShift.z, -64f, 7f, 75.60f - UnitShift.z));
        annexEnd.Cuts.Add(SiteKit.BoundsOf(-65.667f, -0.5f, 74.50f - UnitShift.z, -65.661f, 1f, 75.60f - UnitShift.z));
        state.Copies.Add(annexEnd);

        var annexRockbed = Shifted(
            "annex-rockbed",
            Motel + "Motel_Side_Left/Rockbed_Corner",
            UnitShift);
        annexRockbed.Cuts.Add(SiteKit.BoundsOf(-75f, -0.5f, 79.5f, -72.3f, 0.5f, 81.4f));
        annexRockbed.Cuts.Add(SiteKit.BoundsOf(-65.85f, -0.5f, 75.578f - UnitShift.z, -64.7f, 0.5f, 76f - UnitShift.z));
        state.Copies.Add(annexRockbed);

        // The dead-drop hopper is raised onto the pad.
        state.Moves.Add(new ObjectMoveDefinition
        {
            Id = "dead-drop",
            Path = "Map/Deaddrops/Behind motel office/Dead drop hopper",
            Offset = new Vector3(0f, 0.72f, 0f),
        });

        var annexInner = Shifted("annex-interior", Unit + "Interior", UnitShift);
        annexInner.Cuts.Add(annexGap);
        annexInner.Cuts.Add(SiteKit.BoundsOf(-67.96f, 1.63f, 84.639f, -67.85f, 2.718f, 86.299f));

        if (cellar)
        {
            annexInner.Cuts.Add(InTemplate(MotelCellar.SlotCutLining));
        }

        state.Copies.Add(annexInner);

        // Unlike the other Shifted copies here, the curtains are not visual-only.
        var annexCurtains = Shifted("annex-curtains", Room + "Curtains", UnitShift);
        annexCurtains.VisualOnly = false;
        state.Copies.Add(annexCurtains);

        // The step is copied to the annex and the original one is hidden.
        state.Copies.Add(Shifted("annex-step", Motel + "Step", UnitShift));
        // Hides the room's original step, which lies inside this box north of the annex.
        state.Rules.Add(new ObjectRule
        {
            Id = "old-step",
            Name = "Step",
            Parent = "Motel",
            Side = WorldSide.Server,
            Effect = ObjectEffect.Hide,
            Area = SiteKit.BoundsOf(-67.6f, -0.2f, 79.8f, -66.2f, 0.6f, 81.45f),
        });

        // Kept solid by ColliderSet; four named cubes of the room's colliders are left out of the
        // copy.
        var annexColliders = ColliderSet(
            "annex-colliders",
            Room + "Colliders",
            UnitShift);

        foreach (var name in new[] { "Cube (1)", "Cube (3)", "Cube (4)", "Cube (10)" })
        {
            annexColliders.Exclude.Add(name);
        }

        state.Copies.Add(annexColliders);

        var annexInnerColliders = ColliderSet(
            "annex-inner-colliders",
            Room + "InteriorColliders",
            UnitShift);
        annexInnerColliders.Exclude.Add("Cube (4)");
        if (cellar)
        {
            // With the cellar, the interior collider named Cube is also left out.
            annexInnerColliders.Exclude.Add("Cube");
        }

        state.Copies.Add(annexInnerColliders);

        // The deck rises from 0.02 to DeckTop, level with the pad floor; the porch stops at 0.64.
        SiteKit.Block(geometry, "deck", DeckWest, 0.02f, 75.58f, DeckEast, DeckTop, 81.3f);
        SiteKit.Block(geometry, "porch", -67.7f, 0.02f, 74.76f, OfficeWall, 0.64f, 75.58f);
        SiteKit.Face(geometry, "porch-fill", "Wood1", -66.035f, 0.6f, 74.77f, -65.7f, 0.638f, 74.9f);
        SiteKit.Face(geometry, "deck-edge", "Wood1", -65.88f, 0.69f, 74.88f, -65.705f, 0.722f, 78.06f);
        // End cap across the pad's south edge, from the ground to 4.05 m.
        SiteKit.Block(geometry, "end-cap", WestOut, 0f, SouthOut, EastOut, 4.05f, 75.74f);
        MotelSecret.Grate(geometry, cellar);
        // Without the cellar one plinth band covers the unit's full run; with it the band is split
        // into west, east and south strips around an uncovered middle.
        SiteKit.Face(geometry, "plinth-end", Plinth, BandWest, -1f, 74.9053f, -67.7055f, 0.02f, 75.58f);
        if (!cellar)
        {
            SiteKit.Face(geometry, "plinth-unit", Plinth, BandWest, -1f, 75.58f, -67.8f, 0.02f, 80.66f);
            return;
        }

        var plinthWest = -74.185f;
        var plinthEast = -67.895f;
        SiteKit.Face(geometry, "plinth-unit-west", Plinth, BandWest, -1f, 75.58f, plinthWest, 0.02f, 80.66f);
        SiteKit.Face(geometry, "plinth-unit-east", Plinth, plinthEast, -1f, 75.58f, -67.8f, 0.02f, 80.66f);
        SiteKit.Face(geometry, "plinth-unit-south", Plinth, plinthWest, -1f, 75.58f, plinthEast, 0.02f, 75.645f);
    }

    /// <summary>The opening between the annex and the room: the cut through the room's end wall, the
    /// new end wall around it, and either the finished jambs and trim or the rough breakthrough.</summary>
    private static void Breakthrough(
        MapExpansions.WorldStateDefinition state,
        MapExpansions.CopyDefinition geometry,
        int stage,
        int cellar
    )
    {
        // The finished opening exists only with the complete cellar (level 3).
        var finished = cellar == 3;

        // The gap box runs z 80.2 to 81.8, spanning the room's end wall from NorthFace to RoomWall
        // and beyond on both sides.
        var gap = SiteKit.BoundsOf(GapWest, 0.725f, 80.2f, GapEast, 3f, 81.8f);
        // Cuts the motel side wall within the gap box; the boxes added next are the rule's
        // openings.
        var annexGapRule = new ObjectRule
        {
            Id = "gap-wall",
            Name = "Motel_Side_Left",
            Parent = "Motel",
            Side = WorldSide.Server,
            Effect = ObjectEffect.Cut,
            Area = gap,
        };

        annexGapRule.Openings.Add(SiteKit.BoundsOf(-76f, -2f, 79.9f, -64f, 7f, 80.66f));
        annexGapRule.Openings.Add(SiteKit.BoundsOf(-76f, 3.53f, 79.9f, -64f, 7f, 81.4f));
        annexGapRule.Openings.Add(SiteKit.BoundsOf(-76f, -2f, 79.9f, -74.92f, 7f, 81.4f));
        annexGapRule.Openings.Add(SiteKit.BoundsOf(-67.86f, -2f, 79.9f, -64f, 7f, 81.4f));
        annexGapRule.Openings.Add(SiteKit.BoundsOf(-74f, 0.67f, 79.9f, -67.893f, 3.57f, 80.950005f));
        annexGapRule.Openings.Add(SiteKit.BoundsOf(-74.45f, -2f, 79.9f, -74f, 7f, 81.4f));
        annexGapRule.Openings.Add(SiteKit.BoundsOf(-65.85f, -0.5f, 79.5f, -64.7f, 0.05f, 79.95f));

        // The finished cellar adds three more cellar boxes to the openings.
        if (finished)
        {
            annexGapRule.Openings.Add(MotelCellar.SlotCut);
            annexGapRule.Openings.Add(MotelCellar.ArchCut);
            annexGapRule.Openings.Add(MotelCellar.AnnexAirCut);
        }

        state.Rules.Add(annexGapRule);

        // Only the finished cellar also cuts the motel block within the slot box.
        if (finished)
        {
            state.Rules.Add(new ObjectRule
            {
                Id = "slot-block",
                Name = "Motel block",
                Parent = "Motel",
                Side = WorldSide.Server,
                Effect = ObjectEffect.Cut,
                Area = MotelCellar.SlotCut,
            });
        }

        // Shifts the room's crack decal 1.85 m west.
        state.Moves.Add(new ObjectMoveDefinition
        {
            Id = "gap-crack",
            Path = Room + "Damage/Decals 0003",
            Offset = new Vector3(-1.85f, 0f, 0f),
        });

        // The graffiti's z offset depends on the cellar level through MotelCellar.GraffitiShift.
        state.Copies.Add(Shifted("annex-graffiti", Motel + "Motel_Side_Left/Graffiti (1)", new Vector3(0f, 0f, 0.2519f - MotelCellar.GraffitiShift(cellar))));

        // The same gap box also cuts the room interior and the rust quad.
        Cut(state, "gap-interior", "Interior", "Motel unit", gap);
        Cut(state, "gap-rust", "Quad", "Rust 1", gap);
        // Hides the room's interior collider Cube (3) inside a small box just north of RoomWall.
        state.Rules.Add(new ObjectRule
        {
            Id = "gap-room-collider",
            Name = "Cube (3)",
            Parent = "InteriorColliders",
            Side = WorldSide.Server,
            Effect = ObjectEffect.Hide,
            Area = SiteKit.BoundsOf(-71f, 0.5f, 81.4f, -70f, 3.5f, 81.7f),
        });

        // With the finished cellar the end wall and its trim start at 80.7 instead of NorthFace
        // 80.94, and the west end wall block is left out.
        var westNorth = finished ? 80.7f : NorthFace;
        if (!finished)
        {
            SiteKit.Block(geometry, "end-wall-west", -74f, 0.77000004f, NorthFace, GapWest, 3.55f, RoomWall);
        }

        SiteKit.Block(geometry, "end-wall-east", GapEast, 0.77000004f, westNorth, -67.79f, 3.55f, RoomWall);
        SiteKit.Block(geometry, "end-wall-lintel", GapWest, 3f, westNorth, GapEast, 3.55f, RoomWall);

        // Stage 4 gets a papered and trimmed opening and returns; stage 3 falls through to the
        // rough breakthrough below.
        if (stage == 4)
        {
            if (finished)
            {
                MotelCellar.Jamb(geometry);
            }
            else
            {
                SiteKit.Face(geometry, "gap-jamb-west", Wallpaper, GapWest, 0.726f, NorthFace, -69.873f, 3f, RoomWall);
            }

            SiteKit.Face(geometry, "gap-jamb-east", Wallpaper, -68.412994f, 0.726f, westNorth, GapEast, 3f, RoomWall);
            SiteKit.Face(geometry, "gap-head", Wallpaper, -69.873f, 2.98f, westNorth, -68.412994f, 3f, RoomWall);
            SiteKit.Face(geometry, "gap-threshold", Trim, GapWest, 0.71500003f, westNorth - 0.01f, GapEast, 0.726f, 81.670006f);
            // Two trim bands, 2 cm deep, one on each face of the end wall: the annex face at
            // westNorth and the room face from RoomWall to 81.68.
            foreach (var band in new (string Id, float From, float To)[]
            {
                ("annex", westNorth - 0.02f, westNorth),
                ("room", RoomWall, 81.68f),
            })
            {
                // With the finished cellar the annex-side west trim is skipped, leaving that side
                // to MotelCellar.Jamb.
                if (!finished || band.Id != "annex")
                {
                    SiteKit.Face(geometry, "gap-trim-" + band.Id + "-west", Trim, -69.952995f, 0.72f, band.From, GapWest, 3f, band.To);
                }

                SiteKit.Face(geometry, "gap-trim-" + band.Id + "-east", Trim, GapEast, 0.72f, band.From, -68.333f, 3f, band.To);
                SiteKit.Face(geometry, "gap-trim-" + band.Id + "-head", Trim, -69.952995f, 3f, band.From, -68.333f, 3.06f, band.To);
            }

            return;
        }

        // Stage 3 only: bare concrete jambs and threshold instead of wallpaper and trim.
        SiteKit.Face(geometry, "gap-jamb-west", Concrete, GapWest, 0.726f, NorthFace, -69.873f, 3f, RoomWall);
        SiteKit.Face(geometry, "gap-jamb-east", Concrete, -68.412994f, 0.726f, NorthFace, GapEast, 3f, RoomWall);
        SiteKit.Solid(geometry, "gap-threshold", Concrete, GapWest, 0.71500003f, 80.93f, GapEast, 0.726f, 81.670006f);

        // The rough breakthrough: stumps on either side, feet, header, posts and rubble.
        var stubWest = -69.873f;
        var stubEast = -68.412994f;
        var postZ = 81.3f;
        // Stumps face inward from each jamb (1 from the west, -1 from the east), each with its own
        // width and number.
        Based.Content.Breakthrough.Stump(geometry, "bt-west", EndWall, stubWest, 1, StumpWidths, 2.2f, 1427);
        Based.Content.Breakthrough.Stump(geometry, "bt-east", EndWall, stubEast, -1, StumpWidths, 1f, 1430);
        Based.Content.Breakthrough.Feet(geometry, "bt", EndWall, stubWest, stubEast, StumpWidths.Sum(), 1427);
        Based.Content.Breakthrough.Header(geometry, "header", EndWall, -69.993f, 3f, 80.920006f, -68.293f, Ceiling, 81.68f, "bt-");
        // Posts stand 0.065 m inside each jamb at z 81.3, under the header.
        Based.Content.Breakthrough.Post(geometry, "post-west", EndWall, stubWest + 0.065f, postZ, 3f, "bt-", 0.003f);
        Based.Content.Breakthrough.Post(geometry, "post-east", EndWall, stubEast - 0.065f, postZ, 3f, "bt-", 0.003f);

        Kit.Rubble(state, "bt-rubble", EndWall, -69.4f, 80.5f, 0.35f, 1427);
    }

    /// <summary>The finished unit: door trim, door, light switch, lamps, walkway light, and the
    /// property extension with its grid tiles, bounds and wall surfaces.</summary>
    private static void Finish(MapExpansions.WorldStateDefinition state, bool cellar)
    {
        state.Copies.Add(Shifted("door-trim", Unit + "DoorTrim", UnitShift));
        state.Copies.Add(Shifted("door", Room + "Classical Wooden door", UnitShift));

        // The switch sits at PropertyPivot + UnitShift and is not visual-only; the lamps below
        // refer to it by its copy id.
        state.Copies.Add(new CopyDefinition
        {
            Id = SwitchId,
            Template = Room + "ModularSwitch",
            Frame = Property,
            At = new LocalPoint(PropertyPivot + UnitShift, PropertyYaw),
            IndependentMesh = true,
            VisualOnly = false,
            Obstacle = false,
        });

        // Both ceiling lights are wired to the copied switch.
        var lamp = Shifted("annex-lamp", Room + "Round Ceiling Light", UnitShift);
        lamp.LightsOn = true;
        lamp.LightSwitch = "copy:" + SwitchId;
        state.Copies.Add(lamp);
        // The second lamp moves a further 1.25 m, a total z shift of -4.47.
        var lamp2 = Shifted("annex-lamp-2", Room + "Round Ceiling Light (1)", UnitShift + new Vector3(0f, 0f, 1.25f));
        lamp2.LightsOn = true;
        lamp2.LightSwitch = "copy:" + SwitchId;
        state.Copies.Add(lamp2);

        // The walkway's own bar, minus its plain lamp, wired to the original bar.
        var light = Shifted("annex-walkway-light", Motel + "FluroBar (3)", UnitShift);
        // Light (1) is dropped and the copy answers to the original FluroBar (3) path rather than
        // a copy id.
        light.Exclude.Add("Light (1)");
        light.LightsOn = true;
        light.LightSwitch = Motel + "FluroBar (3)";
        state.Copies.Add(light);

        var extension = new PropertyExtensionDefinition
        {
            Id = ExtensionId,
            PropertyCode = "motelroom",
            GridIndex = 0,
            GridOrigin = GridOrigin,
        };

        // Without the cellar all 120 tiles are added; with it column 0 keeps 3 of its 12 rows, so
        // 9 × 12 + 3 = 111.
        for (var tileX = TileXMin; tileX <= TileXMax; tileX++)
        {
            for (var tileY = TileYMin; tileY <= TileYMax; tileY++)
            {
                // With the cellar, the first tile column keeps only the rows clear of the stair.
                if (!cellar || tileX > 0 || (tileY > CellarRowEnd && tileY < CellarRowEast))
                {
                    extension.Tiles.Add(new GridCoordinate(tileX, tileY));
                }
            }
        }

        // The extension's box starts at 0.42, below the floor, and reaches NorthFace.
        extension.Bounds.Add(SiteKit.BoundsOf(West, 0.42000002f, South, -67.893f, Ceiling, NorthFace));

        // The west surface ends 5 cm short of the end wall: 80.65 with the cellar, 80.89 without.
        WallSurfaces.Add(extension, "annex-wall-west", PropertySurfaceFace.West, West, 75.990005f, (cellar ? 80.7f : NorthFace) - 0.05f, 0.77000004f, 3.47f);
        WallSurfaces.Add(extension, "annex-wall-south", PropertySurfaceFace.North, South, -73.84f, -67.943f, 0.77000004f, 3.47f);
        WallSurfaces.Add(extension, "annex-wall-east-south", PropertySurfaceFace.East, -67.893f, 75.990005f, 76.35f, 0.77000004f, 3.47f);

        state.PropertyExtensions.Add(extension);
    }

    /// <summary>The worn path to the unit: grass cleared along it and dirt painted on the terrain.</summary>
    private static void WornPath(MapExpansions.WorldStateDefinition state)
    {
        // Grass cleared in a box around the path, using the same full y range as the site
        // clearing.
        state.Rules.Add(new ObjectRule
        {
            Id = "annex-path",
            Name = SiteKit.Any,
            Side = WorldSide.Server,
            Effect = ObjectEffect.ClearGrass,
            Area = SiteKit.BoundsOf(-68.4f, -20f, 67.1f, -64.9f, 20f, 74.5f),
        });

        // Paints dirt at full strength, 1.8 m wide, along PathLine.
        var dirt = new ObjectRule
        {
            Id = "annex-path-dirt",
            Name = SiteKit.Any,
            Side = WorldSide.Server,
            Effect = ObjectEffect.Paint,
            PaintLayer = "Terrain_Dirt",
            PaintStrength = 1f,
            PaintWidth = PathWidth,
        };
        dirt.PaintPath.AddRange(PathLine);
        state.Rules.Add(dirt);
    }

    /// <summary>The navigation for the pad and the unit: carve boxes, navmesh bounds, probes and,
    /// once the walls stand, the floor through the opening.</summary>
    private static void Navigation(MapExpansions.WorldStateDefinition state, int stage, bool cellar)
    {
        state.NavigationAgents.AddRange(new[] { "Humanoid", "Ignore Costs", "Employee" });

        // Every carve copy is an obstacle, unlike the default copies from Placed.
        var annexCarve = Kit.Boxes("annex-carve");
        annexCarve.Obstacle = true;
        // With the cellar only the pad's south strip (to z 75.65) is carved here, and MotelCellar
        // supplies its own carve; otherwise the whole pad to North is carved.
        if (cellar)
        {
            var carveSouth = Kit.Boxes("annex-carve-south");
            carveSouth.Obstacle = true;
            SiteKit.Block(carveSouth, "base-carve-south", WestOut, -1.3f, SouthOut, EastOut, 0.35f, 75.649994f);
            state.Copies.Add(carveSouth);
            state.Copies.Add(MotelCellar.Carve(Kit.Boxes("cellar-carve")));
        }
        else
        {
            SiteKit.Block(annexCarve, "base-carve", WestOut, -1.3f, SouthOut, EastOut, 0.35f, North);
        }

        // Stage 2 bounds cover only the pad and steps; the second probe sits on the lower step's
        // top (0.24 m, x -66.9 lies within -67.3 to -66.5).
        if (stage == 2)
        {
            state.NavigationBounds = SiteKit.BoundsOf(-74.43f, 0.1f, 74.770004f, -66.3f, 2.5f, North);
            state.NavigationProbes.Add(new Vector3(-65.9f, 0f, 77.1f));
            state.NavigationProbes.Add(new Vector3(-66.9f, 0.24f, 77.1f));
        }
        else
        {
            if (cellar)
            {
                MotelCellar.Navigation(state, WestOut, -65.46f);
            }
            else
            {
                // From stage 3 the bounds reach from the office's south line through the opening
                // to z 81.8.
                state.NavigationBounds = SiteKit.BoundsOf(-74.43f, 0.1f, OfficeSouth, -65.46f, 2.5f, 81.8f);
            }

            SiteKit.Block(annexCarve, "deck-carve", DeckWest, -1.3f, 74.76f, DeckEast, 0.35f, 81.3f);
            // Probes run from the ground south of the porch, along the deck at Floor height, to
            // the room at z 82.2.
            state.NavigationProbes.Add(new Vector3(-66.9f, 0f, 73.7f));
            state.NavigationProbes.Add(new Vector3(-67f, 0.72f, 76f));
            state.NavigationProbes.Add(new Vector3(-67f, 0.72f, 80.5f));
            state.NavigationProbes.Add(new Vector3(-67f, 0.72f, 82.2f));
        }

        // Three probes on the annex floor, added for every stage from 2 on.
        state.NavigationProbes.Add(new Vector3(-73.4f, 0.72f, 76.4f));
        state.NavigationProbes.Add(new Vector3(-71.4f, 0.72f, 78.2f));
        state.NavigationProbes.Add(new Vector3(-69.1f, 0.72f, 80.2f));

        // Added after all of its blocks have been placed.
        state.Copies.Add(annexCarve);
        // Without walls there is no opening, so stage 2 stops here.
        if (stage < 3)
        {
            return;
        }

        // Floor box in the opening beyond RoomWall, 0.2 m either side of Floor.
        state.NavigationExistingFloor.Add(SiteKit.BoundsOf(-70.193f, 0.52000004f, 81.7f, -68.092995f, 0.82000005f, 82.6f));

        state.NavigationProbes.Add(new Vector3(-69.1f, 0.72f, 82.2f));
        if (cellar)
        {
            MotelCellar.Probes(state);
        }
    }

    private static void FrankSpot(MapExpansions.WorldStateDefinition state)
    {
        // Marked optional, so the spot's absence is left to MapExpansions' handling of optional
        // moves.
        state.Moves.Add(new ObjectMoveDefinition
        {
            Id = "frank-bush-spot",
            Path = FrankSpotPath,
            Offset = FrankSpotShift,
            Optional = true,
        });
    }

    private static void Cut(MapExpansions.WorldStateDefinition state, string id, string name, string parent, UnityEngine.Bounds area)
    {
        // Builds a server-side cut rule for one named object under the named parent.
        state.Rules.Add(new ObjectRule { Id = id, Name = name, Parent = parent, Side = WorldSide.Server, Effect = ObjectEffect.Cut, Area = area });
    }

    /// <summary>World cut box to the unit's Motel_Unit1-local frame: pure shifts, so no rotation.</summary>
    private static UnityEngine.Bounds InTemplate(UnityEngine.Bounds world)
    {
        // Subtracts the shift from the centre and keeps the size; a box centred at world z 81.0
        // becomes 86.72.
        return new UnityEngine.Bounds(world.center - UnitShift, world.size);
    }

    /// <summary>A copy placed at the property's pivot plus the given shift, with the property's yaw.</summary>
    private static MapExpansions.CopyDefinition Shifted(string id, string template, UnityEngine.Vector3 shift)
    {
        // All Shifted copies share the pivot and yaw; only the offset differs.
        return Placed(id, template, PropertyPivot + shift, PropertyYaw);
    }

    private static MapExpansions.CopyDefinition Placed(string id, string template, UnityEngine.Vector3 at, float yaw)
    {
        // Defaults are visual-only, independent mesh and no obstacle; callers override fields
        // where needed.
        return new MapExpansions.CopyDefinition
        {
            Id = id,
            Template = template,
            Frame = Property,
            At = new MapExpansions.LocalPoint(at, yaw),
            IndependentMesh = true,
            VisualOnly = true,
            Obstacle = false,
        };
    }

    /// <summary>A shifted copy of collider boxes, kept solid and sharing the template's mesh.</summary>
    private static MapExpansions.CopyDefinition ColliderSet(string id, string template, UnityEngine.Vector3 shift)
    {
        // Made solid and kept on the template's mesh, overriding two of Placed's defaults.
        var copy = Shifted(id, template, shift);
        copy.VisualOnly = false;
        copy.IndependentMesh = false;
        return copy;
    }
}
