/*
 * Builds a four-stage building project next to the restaurant as a MapExpansions definition.
 * Register hands it over once and throws if it is refused. Create makes one expansion holding four
 * world states and four named locations, and BuildState builds each state from its stage number.
 * Most geometry is a single "fitted-wing" copy whose box list is filled by the helpers through
 * Face and Solid, while reused scene objects come in through Copy. In stage 4 the wing also
 * becomes a property extension, whose wall and ceiling surfaces point back at collision box ids
 * those helpers generated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Based.Runtime;
using MapExpansions;
using UnityEngine;

namespace Based.Content.Ming;

/// <summary>Ming's world: the wing beside her restaurant, built up stage by stage in-game.</summary>
public static class MingWorld
{
    /// <summary>The game's Y of the property walking floor — the lot's reference height.</summary>
    public const float FloorY = -0.25f;

    /// <summary>
    /// Root path of the property. It is also the Frame of every Copy, whose offsets are measured
    /// from PropertyPivot.
    /// </summary>
    private const string Property = "@Properties/Sweatshop";
    /// <summary>
    /// Template and frame of the fitted-wing and rubble copies; AnchorPoint is the position those
    /// copies are placed from.
    /// </summary>
    private const string Anchor = Property + "/InteriorSpawnPoint";

    /// <summary>
    /// Existing scene objects reused across stages: the window cloned into the shell openings, the
    /// sink and north air unit shifted by offsets, and the switch that controls the ceiling lights
    /// in stage 4.
    /// </summary>
    private const string Window   = Property + "/Chinese Restaurant/Window (3)";
    private const string Sink     = Property + "/Standalone Sink";
    private const string NorthAc  = Property + "/Chinese Restaurant/SM_AC (1)";
    private const string NorthAcStain = Property + "/Chinese Restaurant/Interior/Rust 1 (3)";
    private const string RoomSwitch = Property + "/Contents/ModularSwitch";

    /// <summary>The window blinds the store uses; the finished rooms hang one in each window.</summary>
    private const string Blinds   = Property + "/Blinds (1)";
    /// <summary>
    /// Roof unit template that Roof copies twice onto the finished roof; RoofCasterPivot is its
    /// source pivot.
    /// </summary>
    private const string RoofCaster = Property + "/Chinese Restaurant/Chinese restaurant/UpperRoof/Cube";
    /// <summary>
    /// Target height for the blind copies, equal to BlindsPivot's y, so each blind hangs at the
    /// same height as the store's own blind.
    /// </summary>
    private const float BlindsY = 2.02f;

    /// <summary>
    /// Templates taken from other parts of the map. Each is paired with a source pivot below, which
    /// Copy uses to land the template on a target point.
    /// </summary>
    private const string Fence    = "Map/Hyland Point/Region_Docks/Dark Market Area/Docks Warehouse/InteriorDisable/Mezzanine/docks mezzanine/FenceBars";
    private const string Pallet   = "Map/Hyland Point/Region_Northtown/North Waterfront/Pallet Prop (2)";
    private const string ManorSite = "@Properties/Manor/Construction/";
    private const string BuildSite = "Map/Hyland Point/Region_Westville/Construction Site/";
    private const string Plank    = "Map/Hyland Point/Region_Westville/Tattoo Parlour New/Interior/GameObject/SM_Prop_Plank_01";
    private const string Tarp     = "Map/Hyland Point/Region_Westville/Encampment/SM_Prop_Scaffold_Stackable_01_Tarp_1";
    private const string FoldingTable = "Map/SpecialCustomerCamps/BikerCamp/Container/Props/Table_Foldout/Table_Foldout_LOD0";

    /// <summary>
    /// These names double as the keys of TileOf, which returns the tiling noted beside each one;
    /// Brick falls to TileOf's default of 0.
    /// </summary>
    private const string Wood        = "wood planks medium brown mat";          // tiles every 2 m
    private const string Trim        = "wood brown";                            // tiles every 1 m
    private const string Wall        = "wallpaper light green";                 // tiles every 1.2 m
    private const string Exterior    = "concrete bar green";                    // tiles every 2.5 m
    private const string RoofEdge    = "concrete bar green darker";             // tiles every 2.5 m
    private const string RoofTop     = "concrete beige";                        // tiles every 2.5 m
    private const string Brick       = "brick dark light orange";               // the material's own tiling

    /// <summary>
    /// Joists run from JoistBottom to CeilingY, 30 cm deep. The roof rim rises from RoofEdgeBottom
    /// to RoofRimTop, roof collision stops 5 mm below the rim top, and shell walls start at
    /// WallBase, 15 cm below FloorY.
    /// </summary>
    private const float JoistBottom  = 2.51f;
    private const float CeilingY     = 2.81f;
    private const float GuardTop     = 2.4f;
    private const float WainscotTop  = 0.5f;
    private const float RoofEdgeBottom = 2.85f;
    private const float RoofSheetY = 2.925f;
    private const float RoofRimTop = 3.025f;
    private const float RoofCollisionTop = 3.02f;
    private const float WallBase     = -0.4f;
    private const float StreetY      = -3.9f;
    /// <summary>
    /// Scale of the folding-table copies; TableTop is the height of the collision block that
    /// SiteTable places under each table.
    /// </summary>
    private const float TableScale   = 0.9f;
    private const float TableTop     = 0.42499995f;
    /// <summary>
    /// Plank stacks start from PalletTop and rise in PlankThickness layers; the same thickness is
    /// used for the scaffold decks and for most wall finishes.
    /// </summary>
    private const float PalletTop    = -0.05f;
    private const float PlankThickness = 0.04f;
    private const float ConeCentre   = 0.23f;

    /// <summary>The hole in the building's wall between the restaurant and the wing.</summary>
    public static readonly Bounds Opening          = BoundsOf(-60.04f, -0.251f, 135.9f, -55.78f, 2.4f, 141.17f);

    /// <summary>Opening with its top raised to the joist underside once the rooms are finished.</summary>
    private static readonly Bounds OpeningFinished = BoundsOf(-60.04f, -0.251f, 135.9f, -55.78f, 2.82f, 141.17f);

    /// <summary>
    /// Outer envelope of the wing. Its x and z limits match the outer faces of the shell walls, and
    /// stage 4 uses it as the property extension's bounds.
    /// </summary>
    public static readonly Bounds Wing             = BoundsOf(-60.12f, -0.45f, 135.88f, -53.88f, 3.2f, 145.12f);

    public static readonly Bounds[] KeepClear =
    [
        BoundsOf(-60.5f, -0.2f, 135.9f,   -59.5f, 2.4f, 138f),
        BoundsOf(-60.1f, -0.2f, 137.7f,   -55.7f, 2.4f, 138.25f),
        BoundsOf(-56.35f, -0.2f, 137.8f,  -55.7f, 2.4f, 141.2f),
        BoundsOf(-60.1f, -0.2f, 140.75f,  -55.7f, 2.4f, 141.3f),
    ];

    /// <summary>
    /// The sink moves 4 m toward +z, and only in stage 4.
    /// </summary>
    private static readonly Vector3 SinkOffset = new(0f, 0f, 4f);
    /// <summary>
    /// The north air unit and its rust decal share this 40 cm shift toward -x, which is applied in
    /// every stage.
    /// </summary>
    private static readonly Vector3 NorthAcOffset = new(-0.4f, 0f, 0f);
    private static readonly Vector3 BlindsPivot = new(-62.5f, 2.02f, 134.99f);
    private static readonly Vector3 RoofCasterPivot = new(-62.5f, 2.935f, 138f);
    /// <summary>
    /// Reference point for Copy. A template's offset from this point, turned and scaled, is
    /// subtracted from the target so that the template's source pivot lands on the target.
    /// </summary>
    private static readonly Vector3 PropertyPivot = new(-62.5f, FloorY, 138f);
    /// <summary>
    /// Position of Anchor. The fitted wing stands here unturned, and RubblePile turns each layer
    /// about its heap centre relative to this point.
    /// </summary>
    private static readonly Vector3 AnchorPoint = new(-63.949f, FloorY, 140.19f);
    private static readonly Vector3 FoldingTablePivot = new(-142.02f, -3.9f, 50.01f);
    private static readonly Vector3 WindowPivot = new(-55.925f, 1.462493f, 139.5f);
    private static readonly Vector3 FencePivot = new(-39.8f, 2.45f, 34.812f);
    /// <summary>
    /// The van is built from a resource rather than through Copy, so VanPosition is used as its
    /// location directly. PalletPivot is an ordinary source pivot.
    /// </summary>
    private static readonly Vector3 VanPosition   = new(-66.55f, -3.45f, 137f), PalletPivot = new(-57.9526f, -0.348f, 143.1308f);
    private static readonly Vector3 PlankPivot = new(-131.62f, -3f, 69.53f);
    private static readonly Vector3 TarpPivot = new(-89.95f, -3.7f, 62.7f);
    private static readonly Vector3 BricksPivot = new(169.16f, 10.12f, -43.91f);
    private static readonly Vector3 BarrelsPivot = new(171.41f, 10.15f, -42.39f);
    private static readonly Vector3 MixerPivot = new(151.89f, 10.14f, -51.31f);
    private static readonly Vector3 GeneratorPivot = new(-127.05f, -4f, 94.47f);
    private static readonly Vector3 SignPivot = new(-135.09f, -4.26f, 93.17f);
    private static readonly Vector3 ConePivot = new(-132.98f, -3.77f, 99.88f);

    /// <summary>The grid cells the relocated sink stands on.</summary>
    private static readonly (int, int)[] SinkCells = [(10, 18), (10, 19), (11, 18), (11, 19)];

    /// <summary>
    /// Set only after MapExpansions accepts the definition, so a refused registration can be tried
    /// again.
    /// </summary>
    private static bool _registered;

    /// <summary>Registers the wing with MapExpansions. A definition that does not pass validation fails here instead of half-appearing.</summary>
    public static void Register()
    {
        // Once registration has succeeded, later calls do nothing.
        if (_registered) return;
        // Each attempt builds a fresh definition with Create.
        if (!MapExpansionsApi.Register(Create()))
            throw new InvalidOperationException(
                "Based could not register Ming world states; inspect the MapExpansions validation errors.");
        _registered = true;
    }

    /// <summary>The expansion's definition with its four world states. Creation is public so a test can prove it validates without ever installing.</summary>
    public static ExpansionDefinition Create()
    {
        // The four locations lie on FloorY and face 180, 180, 0 and 90 degrees. The same points
        // reappear as navigation probes in the stages before 4, with north-frame's probe only from
        // stage 2.
        return new ExpansionDefinition
        {
            Id = "based_ming_upper", DisplayName = "Ming upstairs expansion", Version = "0.2.0", Source = null,
            WorldStates =
            {
                BuildState("breakthrough", 1),
                BuildState("frame", 2),
                BuildState("roof", 3),
                BuildState("complete", 4),
            },
            Locations =
            {
                new LocationDefinition("foreman-plan", new Vector3(-57.5f, FloorY, 143.2f), 180f),
                new LocationDefinition("south-bench", new Vector3(-57.8f, FloorY, 137.55f), 180f),
                new LocationDefinition("north-frame", new Vector3(-56.4f, FloorY, 143.45f), 0f),
                new LocationDefinition("east-fitout", new Vector3(-54.7f, FloorY, 140.1f), 90f),
            },
        };
    }

    /// <summary>
    /// Builds one whole stage: 1 is the broken-through wall with rubble, 2 adds framing and joists,
    /// 3 adds ceiling, roof, masonry shell and windows, and 4 is the fitted rooms. Each branch
    /// compares morning with a fixed threshold, so any integer still yields a state made of
    /// whichever branches it passes.
    /// </summary>
    private static WorldStateDefinition BuildState(string id, int morning)
    {
        // Every stage uses the same navigation volume, which reaches past Wing on each side.
        var state = new WorldStateDefinition { Id = id, NavigationBounds = BoundsOf(-60.4f, -1f, 134.5f, -53.5f, 3.5f, 145.5f) };
        state.NavigationAgents.AddRange(["Humanoid", "Ignore Costs", "Employee"]);
        // The old bay's floor, from FloorY up to GuardTop, passed to navigation as existing floor.
        state.NavigationExistingFloor.Add(BoundsOf(-60.4f, FloorY, 137.9f, -56f, GuardTop, 141.1f));
        // Disables the old opening object on the survey side. Stage 4 uses OpeningFinished, whose
        // top at 2.82 lies above CeilingY.
        state.Rules.Add(new ObjectRule
        {
            Id = "upstairs-opening", Name = "UpperRoom", Parent = "Chinese restaurant",
            Side = WorldSide.Survey, Effect = ObjectEffect.Disable, Area = morning == 4 ? OpeningFinished : Opening,
        });

        // Each removal rule matches an object by name and parent inside an area. BuildState starts
        // every state empty, so each stage repeats the same set.
        Remove(state, "old-internal-window",    "Window (3)",                "Chinese Restaurant", BoundsOf(-56.05f, 0.8f,  138.65f, -55.8f, 2.2f,   140.35f));
        Remove(state, "terrace-pallet-a", "Pallet Prop (2)", "North Waterfront", BoundsOf(-58.8f, WallBase, 142.3f, -57.1f, 0.1f, 144f));
        Remove(state, "terrace-pallet-b", "Pallet Prop (3)", "North Waterfront", BoundsOf(-57.65f, -0.3f, 142.8f, -55.9f, 0.3f, 144.5f));
        Remove(state, "old-upper-drain-a", "Water_Pipe_Long (3)", "Chinese Restaurant", BoundsOf(-58.08f, 1.2f, 141.4f, -57.82f, 2.3f, 141.65f));
        Remove(state, "old-upper-drain-b", "Water_Pipe_Long (4)", "Chinese Restaurant", BoundsOf(-58.08f, 0.25f, 141.4f, -57.82f, 1.3f, 141.65f));
        Remove(state, "old-drain-through-floor", "Water_Pipe_Long (1)", "Chinese Restaurant", BoundsOf(-58.08f, -0.3f, 141.4f, -57.82f, 0.3f, 141.65f));
        Remove(state, "old-upper-drain-elbow", "Water_Pipe_right", "Chinese Restaurant", BoundsOf(-58.08f, 2.2f, 140.95f, -57.82f, 2.9f, 141.65f));

        // From stage 3 the room's air unit and its rust decal are copied onto the outside of the
        // new east wall, with the decal 5 mm further out than the unit.
        if (morning >= 3)
        {
            state.Copies.Add(Copy("relocated-room-ac", Property + "/Chinese Restaurant/SM_AC/SM_AC", new Vector3(-59.84402f, 2.253f, 136.34502f), new Vector3(-53.87402f, 2.253f, 140.5f), yaw: 0f));
            state.Copies.Add(Copy("relocated-room-ac-rust", Property + "/Chinese Restaurant/Interior/Rust 1 (2)", new Vector3(-59.84402f, 2.253f, 136.34502f), new Vector3(-53.86902f, 2.253f, 140.5f), yaw: 0f));
        }

        // The original air unit and stains are removed in every stage, including stages 1 and 2
        // before the relocated copies appear.
        Remove(state, "old-room-ac", "SM_AC", "Chinese Restaurant", BoundsOf(-59.95f, 1.7f, 135.8f, -59.4f, 2.7f, 136.9f));
        Remove(state, "old-east-wall-stain", "Decals 053", "Interior", BoundsOf(-60.1f, 0.7f, 135f, -59.9f, 3.7f, 138f));
        Remove(state, "old-east-outer-rust", "Rust 1 (2)", "Interior", BoundsOf(-59.95f, -0.2f, 135.8f, -59.75f, 2f, 136.9f));
        Remove(state, "old-bay-south-rust", "Rust 1 (4)", "Interior", BoundsOf(-57.7f, 0.2f, 137.9f, -56.3f, 2.8f, 138.1f));
        Remove(state, "old-bay-north-stain", "Decals 0004 (2)", "Interior", BoundsOf(-58.1f, -0.3f, 140.9f, -56f, 1.8f, 141.1f));
        Remove(state, "old-floor-grime", "Grime 0", "Interior", BoundsOf(-60.5f, -0.3f, 139.4f, -58.5f, -0.2f, 141.4f));

        // The sink moves only in stage 4. When the fixtures feature is on, the move is made
        // optional and the same sink path becomes a fixture in AddSinkFixture.
        if (morning == 4)
        {
            var sinkMove = new ObjectMoveDefinition { Id = "room-sink", Path = Sink, Offset = SinkOffset };
            if (MapExpansionsFeatures.Fixtures)
                MakeOptional(sinkMove);
            state.Moves.Add(sinkMove);
        }
        state.Moves.Add(new ObjectMoveDefinition { Id = "north-ac",       Path = NorthAc,       Offset = NorthAcOffset });
        state.Moves.Add(new ObjectMoveDefinition { Id = "north-ac-stain", Path = NorthAcStain, Offset = NorthAcOffset });

        // All hand-built boxes go on this single copy of Anchor, which stands at AnchorPoint
        // unturned. Each box it carries states whether it is visual or collision.
        var wing = new CopyDefinition { Id = "fitted-wing", Template = Anchor, Frame = Anchor, At = new LocalPoint(AnchorPoint, 0f), OwnMesh = false, Obstacle = false };

        // From stage 3 the floor stops 5 cm short at both z ends, inside the shell walls at 135.96
        // and 145.04. From stage 2 it reaches -53.91, the outer face of the east frame wall at
        // -53.97 ± 0.06.
        float southTrim = morning >= 3 ? 0.05f : 0f;
        float eastEdge = morning >= 2 ? -53.91f : -54f;
        Solid(wing, "floor-south", Wood, -60f, -0.45f, 135.9f + southTrim, eastEdge, FloorY, 137.9f);
        Solid(wing, "floor-east",  Wood, -56f, -0.45f, 137.9f, eastEdge, FloorY, 141.1f);
        Solid(wing, "floor-north", Wood, -60f, -0.45f, 141.1f, eastEdge, FloorY, 145.1f - southTrim);
        // A thin finish layer lies over the three slabs, from -0.26 to 0.5 mm above FloorY, and
        // starts 4.5 cm further west than they do.
        Face(wing, "floor-finish", Wood, -60.045f, -0.26f, 135.9f, eastEdge, -0.2495f, 145.1f - southTrim);

        // Before the fit-out, trim headers and posts frame the old bay opening from 2.38 up to
        // CeilingY.
        if (morning < 4)
        {
            Solid(wing, "old-bay-east-header", Trim, -56.02f, 2.38f, 137.8f, -55.78f, CeilingY, 141.18f);
            Solid(wing, "old-bay-south-header", Trim, -60.04f, 2.38f, 137.8f, -55.78f, CeilingY, 138.05f);
            Solid(wing, "old-bay-north-header", Trim, -60.04f, 2.38f, 140.95f, -55.78f, CeilingY, 141.18f);
            Solid(wing, "old-main-east-header", Trim, -60.05f, 2.38f, 135.9f, -59.78f, CeilingY, 138.05f);
            Post(wing, "junction-north", -59.94f, 141.07f, 2.38f);
            Post(wing, "bay-northeast", -55.9f, 141.07f, 2.38f);
            Post(wing, "bay-southeast", -55.9f, 137.93f, 2.38f);
        }

        // Guardrails edge the open floor only in stages 1 and 2, before the shell exists. The last
        // two arguments of each run decide whether it keeps its end posts.
        if (morning < 3)
        {
            FenceRun(state, wing, "south", true, 136f, -59.85f, -54.1f, true, false);
            FenceRun(state, wing, "east", false, -54.1f, 136f, 145f, true, true);
            FenceRun(state, wing, "north", true, 145f, -59.9f, -54.1f, false, false);
            FenceRun(state, wing, "west-north", false, -59.9f, 141.18f, 145f, true, true);
        }

        // The tables, plan sheet, stud wall and site props stay for every stage before the
        // fit-out; the third table appears from stage 2.
        if (morning < 4)
        {
            SiteTable(state, wing, "south-table", -57.8f, 136.65f);
            SiteTable(state, wing, "plan-table", -57.2f, 142.05f);
            // The plan sheet lies about 2 mm above the table's collision top at 0.425.
            wing.Panel(new Vector3(-57.85f, 0.42699996f, 141.89f), new Vector3(-57.35f, 0.42899996f, 142.21f), "clipboard_paper_mat", "plan-paper");
            Solid(wing, "sink-stud-wall", Wood, -60.02f, FloorY, 141f, -58.95f, 1.5f, 141.06f);
            Solid(wing, "sink-stud-west", Trim, -60.02f, FloorY, 141.06f, -59.92f, 1.5f, 141.14f);
            Solid(wing, "sink-stud-east", Trim, -59.05f, FloorY, 141.06f, -58.95f, 1.5f, 141.14f);
            if (morning >= 2)
                SiteTable(state, wing, "north-table", -56.9f, 144.4f);
            AddSiteProps(state, wing, morning);
        }

        // Only stage 1 shows the broken wall. Each call gives the axis, the wall's two cross
        // faces, which side faces the room, the span, and the stump heights at its start and end.
        if (morning == 1)
        {
            BrokenWall(wing, "broken-main-east", false, -60f, -59.85f, false, 135.9f, 137.9f, 2.3f, 0.9f);
            BrokenWall(wing, "broken-bay-south", true, 137.9f, 138.05f, true, -59.85f, -56f, 0.9f, 1.6f);
            BrokenWall(wing, "broken-bay-east", false, -56f, -55.85f, false, 138.05f, 141f, 1.6f, 1.3f);
            BrokenWall(wing, "broken-bay-north", true, 141f, 141.15f, false, -58.95f, -56f, 0.7f, 1.3f);
        }

        // Rubble stays for stages 1 and 2; stage 2 keeps only two of the piles, with a smaller
        // main heap.
        if (morning <= 2)
            Rubble(state, morning);

        // Timber frame walls stand in stages 2 and 3, with window centres listed for each wall. In
        // stage 3 they sit inside the new shell; stage 4 leaves them out.
        bool framing = morning == 2 || morning == 3;
        if (framing)
        {
            FrameWall(wing, "east", false, -53.97f, 136.02f, 144.98f, [137.3f, 143f]);
            FrameWall(wing, "south", true, 135.98f, -59.88f, -53.97f, [-57f]);
            FrameWall(wing, "north", true, 145.02f, -59.88f, -53.97f, [-57f]);
            FrameWall(wing, "west-north", false, -60.02f, 141.18f, 145.02f, []);
        }

        // From stage 2 the joists hang between JoistBottom and CeilingY, directly beneath the
        // ceiling slabs that stage 3 lays from CeilingY upward.
        if (morning >= 2)
            Joists(wing);

        // Stage 3 onward: ceiling slabs up to RoofEdgeBottom, the roof, the masonry shell and four
        // window copies. The shell gets its inner finish only in stage 4.
        if (morning >= 3)
        {
            Solid(wing, "ceiling-south", Wood, -60.04f, CeilingY, 135.95f, -53.95f, RoofEdgeBottom, 137.9f);
            Solid(wing, "ceiling-east",  Wood, -55.78f, CeilingY, 137.9f, -53.95f, RoofEdgeBottom, 141.1f);
            Solid(wing, "ceiling-north", Wood, -60.04f, CeilingY, 141.1f, -53.95f, RoofEdgeBottom, 145.05f);
            Roof(state, wing);
            Shell(wing, "east", false, -53.94f, -53.88f, 135.88f, 145.12f, [137.3f, 143f], morning == 4, 136f, 145f);
            Shell(wing, "south", true, 135.88f, 135.96f, -59.995f, -53.94f, [-57f], morning == 4, -59.98f, -54f);
            Shell(wing, "north", true, 145.04f, 145.12f, -60.12f, -53.94f, [-57f], morning == 4, -60f, -54f);
            Shell(wing, "west-north", false, -60.12f, -60.04f, 141.05f, 145.04f, [], morning == 4, 141f, 145f);
            // Only stage 3 adds this thin trim at z 141, where the west-north shell begins; stage
            // 4 puts the west-north-return stub there instead.
            if (morning == 3)
            {
                Solid(wing, "west-north-joint", Trim, -60.12f, FloorY, 141f, -59.98f, CeilingY, 141.06f);
            }
            // The windows keep WindowPivot's height. The south and north copies turn by +90 and
            // -90 degrees to face along z.
            state.Copies.Add(Copy("east-window-south", Window, WindowPivot, new Vector3(-53.94f, 1.462493f, 137.3f), yaw: 0f));
            state.Copies.Add(Copy("east-window-north", Window, WindowPivot, new Vector3(-53.94f, 1.462493f, 143f),  yaw: 0f));
            state.Copies.Add(Copy("south-window", Window, WindowPivot, new Vector3(-57f, 1.462493f, 135.94f), yaw: 90f));
            state.Copies.Add(Copy("north-window", Window, WindowPivot, new Vector3(-57f, 1.462493f, 145.06f), yaw: -90f));
            // In stage 3 the lights are on and have no switch; stage 4 moves the south light and
            // ties both lights to RoomSwitch.
            if (morning == 4) { Lamp(state, "south-ceiling-light", -56.5f, 137.575f, onSwitch: true); }
            else { Lamp(state, "south-ceiling-light", -54.99f, 137.01f, onSwitch: false); }
            Lamp(state, "north-ceiling-light", -57f, 143.61f, onSwitch: morning == 4);
        }

        if (morning == 4)
        {
            Return(wing, "west-north-return", -60.06f, 140.998f, -60f, 141.02f, -59.985f, 141.02f);
            Return(wing, "south-return", -60.002f, 135.84f, -59.98f, 136f, -59.98f, 136.015f);
            // Ceiling finish and seam faces sit just under CeilingY, below the ceiling slabs; the
            // seam runs along the old wall line at x -60.
            Face(wing, "ceiling-finish", Wood, -60.04f, 2.806f, 135.98f, -53.97f, CeilingY, 145.03f);
            Face(wing, "ceiling-seam", Wood, -60.09f, 2.8079998f, 135.9f, -60.03f, 2.812f, 141f);
            // The blinds hang 1 to 5 cm inside their windows, turned to face into the rooms.
            state.Copies.Add(Blind("east-blinds-south", new Vector3(-53.99f, BlindsY, 137.3f), yaw:  -90f));
            state.Copies.Add(Blind("east-blinds-north", new Vector3(-53.99f, BlindsY, 143f),  yaw:  -90f));
            state.Copies.Add(Blind("south-blinds",      new Vector3(-57f,    BlindsY, 135.99f), yaw:   0f));
            state.Copies.Add(Blind("north-blinds",      new Vector3(-57f,    BlindsY, 145.01f), yaw: 180f));

            // In stage 4 the wing becomes an extension of the sweatshop property. Surfaces name
            // boxes of the fitted-wing copy by their Solid-generated "-collision" ids.
            var property = new PropertyExtensionDefinition { Id = "ming-wing-floor", PropertyCode = "sweatshop", GridIndex = 0 };
            AddSurface(property, "east-wall", "east-finish-collision", PropertySurfaceKind.Wall, PropertySurfaceFace.Left);
            AddSurface(property, "north-wall", "north-finish-collision", PropertySurfaceKind.Wall, PropertySurfaceFace.Back);
            AddSurface(property, "south-wall", "south-finish-collision", PropertySurfaceKind.Wall, PropertySurfaceFace.Front);
            AddSurface(property, "west-north-wall", "west-north-finish-collision", PropertySurfaceKind.Wall, PropertySurfaceFace.Right);
            AddSurface(property, "ceiling-south", "ceiling-south-collision", PropertySurfaceKind.Ceiling, PropertySurfaceFace.Bottom);
            AddSurface(property, "ceiling-east", "ceiling-east-collision", PropertySurfaceKind.Ceiling, PropertySurfaceFace.Bottom);
            AddSurface(property, "ceiling-north", "ceiling-north-collision", PropertySurfaceKind.Ceiling, PropertySurfaceFace.Bottom);

            (string Side, PropertySurfaceFace Face)[] walls =
            [
                ("east", PropertySurfaceFace.Left),
                ("north", PropertySurfaceFace.Back),
                ("south", PropertySurfaceFace.Front),
                ("west-north", PropertySurfaceFace.Right),
            ];
            // Adds a surface for every other finish collision box that Shell made on each side,
            // such as "east-shell-1-finish-below-collision". The wall's shared "-finish-collision"
            // box is skipped because it was added above.
            foreach (var wall in walls)
            {
                foreach (var box in wing.Boxes.Where(b =>
                             b.Kind == BoxKind.Collision
                             && b.Id.StartsWith(wall.Side + "-", StringComparison.Ordinal)
                             && b.Id.Contains("-finish", StringComparison.Ordinal)
                             && b.Id.EndsWith("-collision", StringComparison.Ordinal)
                             && b.Id != wall.Side + "-finish-collision"))
                {
                    AddSurface(property, wall.Side + "-wall-" + box.Id, box.Id, PropertySurfaceKind.Wall, wall.Face);
                }
            }

            // The fixtures flag is passed on as AddPlacementTiles' sinkCellsAsTiles, so with the
            // flag on the four sink cells stay tiles and are also given to the sink fixture.
            bool fixtures = MapExpansionsFeatures.Fixtures;
            AddPlacementTiles(property, fixtures);
            if (fixtures)
                AddSinkFixture(property);
            property.Bounds.Add(Wing);
            state.PropertyExtensions.Add(property);
        }

        // Navigation probes lie on FloorY; one sits west of the wing at x -61.3 and the rest
        // follow each stage's layout.
        state.NavigationProbes.Add(new Vector3(-61.3f, FloorY, 136.7f));
        state.NavigationProbes.Add(new Vector3(-59.1f, FloorY, 136.7f));
        if (morning == 4)
            state.NavigationProbes.Add(new Vector3(-58f, FloorY, 139.5f));
        state.NavigationProbes.Add(framing ? new Vector3(-56.3f, FloorY, 137f) : new Vector3(-55.2f, FloorY, 136.8f));
        state.NavigationProbes.Add(new Vector3(-55.2f, FloorY, 138.5f));
        state.NavigationProbes.Add(morning < 4 ? new Vector3(-55.85f, FloorY, 143.2f) : new Vector3(-56.5f, FloorY, 143f));
        if (morning < 4)
        {
            state.NavigationProbes.Add(new Vector3(-57.8f, FloorY, 137.55f));
            state.NavigationProbes.Add(new Vector3(-54.7f, FloorY, 140.1f));
            state.NavigationProbes.Add(new Vector3(-54.7f, FloorY, 138.4f));
            state.NavigationProbes.Add(new Vector3(-57.5f, FloorY, 143.2f));
            if (morning >= 2)
                state.NavigationProbes.Add(new Vector3(-56.4f, FloorY, 143.45f));
        }

        // The wing copy is added last, after every helper above has appended its boxes.
        state.Copies.Add(wing);
        return state;
    }

    /// <summary>Construction-site props: stock on a pallet, barrels, bricks, mixer, generator, scaffold, the van beyond the lot, a sign and cones.</summary>
    private static void AddSiteProps(WorldStateDefinition state, CopyDefinition geometry, int morning)
    {
        // The pallet's collision block is 1.56 m square and centred on the pallet's target point,
        // reaching 0.3 m up.
        state.Copies.Add(Copy("staging-pallet", Pallet, PalletPivot, new Vector3(-58.8f, FloorY, 144f)));
        geometry.Boxes.Add(new BoxDefinition { Id = "staging-pallet-block", Kind = BoxKind.Collision, Box = BoundsOf(-59.58f, FloorY, 143.22f, -58.02f, 0.3f, 144.78f) });

        // Twelve offsets, one for each plank in the largest stack, nudge the planks along x so the
        // stack looks uneven.
        float[] jitter = [0.015f, -0.025f, 0.005f, -0.01f, 0.03f, -0.015f, 0.01f, -0.03f, 0.02f, 0f, -0.02f, 0.025f];
        // The stock shrinks as work goes on: 12 planks in stage 1, 8 in stage 2, and 4 otherwise.
        // Only stage 3 reaches the default, because props are built only below stage 4.
        int planks = morning switch { 1 => 12, 2 => 8, _ => 4 };
        for (int i = 0; i < planks; i++)
        {
            // i / 4 is integer division, so planks stack four per layer, and i % 4 spreads each
            // layer at z offsets of ±0.0625 and ±0.1875. Plank 5 sits in layer 1 at y -0.05 + 0.04
            // × 1.5 = 0.01 and z 143.9375.
            state.Copies.Add(Copy("stock-plank-" + i, Plank, PlankPivot,
                new Vector3(-58.8f + jitter[i], PalletTop + PlankThickness * (0.5f + i / 4), 144f + (i % 4 - 1.5f) * 0.125f), yaw: 90f));
        }

        // Barrels stay in every prop stage. Bricks stay until stage 2 and the mixer arrives in
        // stage 2; the generator and scaffold follow the conditions below.
        state.Copies.Add(Copy("barrels", ManorSite + "SM_Prop_BarrelStack_01", BarrelsPivot, new Vector3(-59.1f, FloorY, 141.95f)));
        if (morning <= 2)
            state.Copies.Add(Copy("bricks", ManorSite + "SM_Prop_Brick_Stack_01", BricksPivot, new Vector3(-54.85f, FloorY, 144.4f), yaw: 0f, scale: 0.75f));
        if (morning >= 2)
            state.Copies.Add(Copy("mixer", ManorSite + "SM_Prop_Concrete_Mixer_01", MixerPivot, new Vector3(-55.05f, FloorY, 136.9f)));
        if (morning == 3)
            state.Copies.Add(Copy("generator", BuildSite + "SM_Prop_Generator_01", GeneratorPivot, new Vector3(-54.9f, FloorY, 144.4f)));
        if (morning >= 2)
            Scaffold(state, geometry);

        // The van is a visual-only resource copy placed at VanPosition, yet marked as an obstacle.
        state.Copies.Add(new CopyDefinition { Id = "construction-van", Resource = "vehicles/van/Van", VisualOnly = true, At = new LocalPoint(VanPosition, 0f), Obstacle = true });
        state.Copies.Add(Copy("site-sign", BuildSite + "CS_sign_02", SignPivot, new Vector3(-66.3f, -4f, 133.6f), yaw: 170f));

        // The four cones stand off the lot near the van, given as x and z pairs at the cone
        // pivot's height.
        Vector2[] cones = [new(-65.9f, 133.8f), new(-65.9f, 141.2f), new(-67.5f, 134f), new(-67.5f, 141f)];
        for (int i = 0; i < cones.Length; i++)
        {
            state.Copies.Add(Copy("site-cone-" + i, BuildSite + "TrafficCone/trafficcone", ConePivot, new Vector3(cones[i].x, -3.77f, cones[i].y)));
        }
    }

    /// <summary>
    /// Three pairs of posts 2.8 m apart, at x -59.75, -56.95 and -54.15. Outer posts reach 3.2 and
    /// inner posts 2.3, both from -4.3, below the lot floor. Three levels of ledgers, decks and
    /// rails join them, and two tarps are centred between neighbouring posts at -58.35 and -55.55.
    /// </summary>
    private static void Scaffold(WorldStateDefinition state, CopyDefinition geometry)
    {
        for (int i = 0; i < 3; i++)
        {
            float x = -59.75f + i * 2.8f;
            Face(geometry, "scaffold-post-inner-" + i, Trim, x - 0.05f, -4.3f, 135.37f, x + 0.05f, 2.3f, 135.47f);
            Face(geometry, "scaffold-post-outer-" + i, Trim, x - 0.05f, -4.3f, 134.81f, x + 0.05f, 3.1999998f, 134.91f);
        }

        foreach (float y in new[] { -1.9f, 0.1f, 2.1f })
        {
            // Invariant formatting keeps the level ids as "-1.9", "0.1" and "2.1" in any culture,
            // so the box ids do not depend on the locale.
            string level = y.ToString("F1", CultureInfo.InvariantCulture);
            Face(geometry, "scaffold-ledger-inner-" + level, Trim, -59.85f, y - 0.1f, 135.38f, -54.05f, y, 135.45999f);
            Face(geometry, "scaffold-ledger-outer-" + level, Trim, -59.85f, y - 0.1f, 134.82f, -54.05f, y, 134.9f);
            Face(geometry, "scaffold-deck-" + level, Wood, -59.85f, y, 134.86f, -54.05f, y + PlankThickness, 135.42f);
            Face(geometry, "scaffold-rail-" + level, Trim, -59.85f, y + 0.85f, 134.76f, -54.05f, y + 0.93f, 134.81f);
        }

        for (int i = 0; i < 2; i++)
        {
            state.Copies.Add(Copy("scaffold-tarp-" + i, Tarp, TarpPivot, new Vector3(-58.35f + i * 2.8f, 0.25f, 133.96f), yaw: 90f));
        }
    }

    /// <summary>
    /// Joists are spaced 0.75 m apart. Over the south and north rooms they start at the old wall
    /// line near x -60. Over the bay, where the wing only spans from -56, they start at -56.002
    /// instead.
    /// </summary>
    private static void Joists(CopyDefinition geometry)
    {
        foreach (float z in new[] { 136.45f, 137.2f, 137.95f })
            Joist(geometry, z, -60.002f);
        foreach (float z in new[] { 138.725f, 139.475f, 140.225f })
            Joist(geometry, z, -56.002f);
        Joist(geometry, 140.975f, -60.002f);
        foreach (float z in new[] { 141.725f, 142.475f, 143.225f, 143.975f, 144.725f })
            Joist(geometry, z, -60.002f);
    }

    private static void Joist(CopyDefinition geometry, float z, float start)
    {
        // The id comes from the truncated z × 10, for example 136.45 gives "joist-1364". The
        // spacing keeps these ids distinct.
        Face(geometry, "joist-" + ((int)(z * 10f)).ToString(), Trim, start, JoistBottom, z - 0.05f, -53.97f, CeilingY, z + 0.05f);
    }

    /// <summary>A broken-through wall: a stepped stump at each end and a row of low brick footings between them.</summary>
    private static void BrokenWall(CopyDefinition geometry, string id, bool alongX, float low, float high, bool roomOnHigh, float start, float end, float startHeight, float endHeight)
    {
        float[] widths = [0.09f, 0.07f, 0.1f, 0.06f, 0.08f, 0.11f, 0.07f, 0.09f, 0.06f, 0.1f];
        // The ten stump widths add up to 0.83 m, which is how far each stump reaches in from its
        // end.
        float stumpLength = widths.Sum();
        // The seed is the sum of the id's character codes, so each wall picks its own fixed
        // offsets into the jitter, footing and gap tables.
        int seed = id.Sum(ch => ch);
        Stump(geometry, id + "-a", alongX, low, high, roomOnHigh, start, 1, widths, startHeight, seed);
        // The far stump grows back from end, and its seed is shifted by 3 so its outline differs
        // from the first stump.
        Stump(geometry, id + "-b", alongX, low, high, roomOnHigh, end, -1, widths, endHeight, seed + 3);

        float[] footWidths = [0.16f, 0.09f, 0.2f, 0.12f, 0.18f, 0.07f, 0.14f, 0.1f];
        float[] gaps = [0.12f, 0.26f, 0.08f, 0.34f, 0.17f, 0.4f, 0.14f];
        float[] footHeights = [0.07f, 0.03f, 0.1f, 0.05f, 0.08f, 0.02f, 0.06f];
        // Footings fill only the span between the two stumps. For broken-main-east that span runs
        // from 136.73 to 137.07.
        float at = start + stumpLength;
        for (int i = 0; at + 0.05f < end - stumpLength; i++)
        {
            // Each footing is clipped at the second stump, and the loop stops once less than 5 cm
            // remains before it.
            float to = Math.Min(at + footWidths[(i + seed) % footWidths.Length], end - stumpLength);
            float top = FloorY + footHeights[(i + seed) % footHeights.Length];
            // The inset cycles through 0, 1.2 and 2.4 cm, so neighbouring footings are not flush.
            float inset = i % 3 * 0.012f;
            if (alongX)
                Face(geometry, id + "-foot-" + i, Brick, at, FloorY, low + inset, to, top, high - inset);
            else
                Face(geometry, id + "-foot-" + i, Brick, low + inset, FloorY, at, high - inset, top, to);
            at = to + gaps[(i + seed) % gaps.Length];
        }
    }

    /// <summary>
    /// Builds one end of a broken wall: ten brick pieces stepping down in height from the end, each
    /// with a wallpaper or exterior skin on either face and a trim panel on one face.
    /// </summary>
    private static void Stump(CopyDefinition geometry, string id, bool alongX, float low, float high, bool roomOnHigh, float from, int direction, float[] widths, float height, int seed)
    {
        float[] profile = [1f, 0.9f, 0.94f, 0.72f, 0.78f, 0.55f, 0.6f, 0.36f, 0.22f, 0.1f];
        float[] jitter = [0.03f, -0.04f, 0.02f, 0.05f, -0.03f, 0f, -0.02f];
        float[] drop = [0.02f, 0.08f, 0.05f, 0.15f, 0.11f, 0.24f, 0.18f, 0.3f, 0.25f, 0.33f];
        float edge = from;
        float roomTop = float.MaxValue;
        float outerTop = float.MaxValue;
        for (int i = 0; i < widths.Length; i++)
        {
            float next = edge + direction * widths[i];
            float min = Math.Min(edge, next);
            float max = Math.Max(edge, next);
            // Heights snap to 7.5 cm courses with a minimum of one course. For example, with
            // height 2.3, profile 1 and jitter 0.03: 2.369 / 0.075 rounds to 32 courses, which is
            // 2.4 m, giving a top of 2.15.
            float course = Math.Max(0.075f, Mathf.Round(height * (profile[i] + jitter[(i + seed) % jitter.Length]) / 0.075f) * 0.075f);
            float top = FloorY + course;
            string piece = id + "-" + i;
            // Pieces over 0.4 m are Solid and get a collider; lower pieces are visual only.
            if (course > 0.4f)
                WallBox(geometry, piece, Brick, alongX, low, high, min, max, FloorY, top);
            else if (alongX)
                Face(geometry, piece, Brick, min, FloorY, low, max, top, high);
            else
                Face(geometry, piece, Brick, low, FloorY, min, high, top, max);

            // The skin tops are running minimums, so the plaster only steps down along the stump
            // and never rises again. It starts 2% of the height below the first brick top.
            roomTop = Math.Min(roomTop, top - height * drop[i]);
            // The outer skin reads one or two entries further along the drop table, depending on
            // the seed's parity, so it breaks back faster than the room side.
            outerTop = Math.Min(outerTop, top - height * drop[Math.Min(i + 1 + seed % 2, drop.Length - 1)]);
            string roomMaterial = roomOnHigh ? Wall : Exterior;
            string outerMaterial = roomOnHigh ? Exterior : Wall;
            // A skin is drawn only while its top stays more than 3 cm above FloorY.
            if (roomTop > -0.22f)
                SkinFace(geometry, piece + "-room", roomMaterial, alongX, high, high + 0.012f, min, max, roomTop);
            if (outerTop > -0.22f)
                SkinFace(geometry, piece + "-outer", outerMaterial, alongX, low - 0.012f, low, min, max, outerTop);

            // The trim panel follows the room-side skin, capped at 0.5, and sits 1.2 cm further
            // out on the room face.
            float panelTop = Math.Min(roomOnHigh ? roomTop : outerTop, 0.5f);
            if (panelTop > -0.22f)
            {
                if (roomOnHigh)
                    SkinFace(geometry, piece + "-panel", Trim, alongX, high + 0.012f, high + 0.024f, min, max, panelTop);
                else
                    SkinFace(geometry, piece + "-panel", Trim, alongX, low - 0.024f, low - 0.012f, min, max, panelTop);
            }
            edge = next;
        }
    }

    /// <summary>
    /// Builds a thin face whose cross extent is low to high, from FloorY up to top. alongX decides
    /// which axis carries start and end.
    /// </summary>
    private static void SkinFace(CopyDefinition geometry, string id, string material, bool alongX, float low, float high, float start, float end, float top)
    {
        if (alongX)
        {
            Face(geometry, id, material, start, FloorY, low, end, top, high);
            return;
        }
        Face(geometry, id, material, low, FloorY, start, high, top, end);
    }

    /// <summary>
    /// Stage 1 has eight heaps and stage 2 only the first two, with the main heap shrunk from 0.38
    /// to 0.28 radius. The fixed seeds make every build lay out the same heaps.
    /// </summary>
    private static void Rubble(WorldStateDefinition state, int morning)
    {
        RubblePile(state, "rubble-main", -59.45f, 136.4f, morning == 1 ? 0.38f : 0.28f, 11);
        RubblePile(state, "rubble-bay-north", -58.7f, 140.65f, 0.28f, 53);
        if (morning != 1)
            return;
        RubblePile(state, "rubble-corner", -59.3f, 137.55f, 0.3f, 23);
        RubblePile(state, "rubble-bay-south", -56.3f, 138.45f, 0.42f, 37);
        RubblePile(state, "rubble-bay-east", -56.4f, 140.6f, 0.38f, 41);
        RubblePile(state, "rubble-stray-a", -57.5f, 138.6f, 0.14f, 61);
        RubblePile(state, "rubble-stray-b", -56.95f, 141.45f, 0.14f, 67);
        RubblePile(state, "rubble-stray-c", -55.35f, 139.35f, 0.14f, 71);
    }

    /// <summary>A seeded heap of brick and wall fragments, laid as three copies turned about the heap's centre.</summary>
    private static void RubblePile(WorldStateDefinition state, string id, float x, float z, float radius, int seed)
    {
        var random = new System.Random(seed);
        // Draws a uniform value between from and to from the heap's seeded generator. The order of
        // draws below therefore fixes the layout.
        float Between(float from, float to) => from + (float)random.NextDouble() * (to - from);

        var centre = new Vector3(x, FloorY, z);
        for (int layer = 0; layer < 3; layer++)
        {
            float yaw = Between(0f, 180f);
            // The layer is turned by yaw about the heap centre: AnchorPoint is rotated around
            // centre so the centre itself stays in place while the pieces swing round it.
            var copy = new CopyDefinition
            {
                Id = id + "-" + layer, Template = Anchor, Frame = Anchor, OwnMesh = false, Obstacle = false,
                At = new LocalPoint(centre - Quaternion.Euler(0f, yaw, 0f) * (centre - AnchorPoint), yaw),
            };
            // Piece count scales with the radius, with a minimum of two: radius 0.38 gives 6, 0.28
            // gives 5 and 0.14 gives 2.
            int pieces = Math.Max(2, (int)(radius * 18f));
            for (int i = 0; i < pieces; i++)
            {
                float angle = Between(0f, 2f * Mathf.PI);
                // Taking the square root of the draw spreads pieces evenly over the disc's area
                // instead of crowding the centre.
                float distance = radius * Mathf.Sqrt(Between(0f, 1f));
                float px = x + Mathf.Cos(angle) * distance;
                float pz = z + Mathf.Sin(angle) * distance;
                // Pieces can rise higher near the centre. At radius 0.38 the lift tops out at 0.19
                // in the middle and falls to zero at the rim, which gives a mound.
                float py = FloorY + Between(0f, (1f - distance / radius) * radius * 0.5f);
                // About one piece in four is a 1.2 cm skin fragment of wallpaper or exterior; the
                // rest are brick chunks 5 to 8.5 cm thick.
                bool skin = random.Next(4) == 0;
                string material = skin ? (random.Next(2) == 0 ? Wall : Exterior) : Brick;
                float halfX = Between(0.05f, 0.12f);
                float halfZ = Between(0.03f, 0.06f);
                float thickness = skin ? 0.012f : Between(0.05f, 0.085f);
                Face(copy, "piece-" + i, material, px - halfX, py, pz - halfZ, px + halfX, py + thickness, pz + halfZ);
            }
            state.Copies.Add(copy);
        }
    }

    /// <summary>A wall return stub with a wainscot panel at its foot.</summary>
    private static void Return(CopyDefinition copy, string id, float x1, float z1, float x2, float z2, float panelX2, float panelZ2)
    {
        // The stub's wall material runs from 0.5 to 2.83, and a trim wainscot fills the space
        // below it down to FloorY.
        Solid(copy, id, Wall, x1, 0.5f, z1, x2, 2.83f, z2);
        Solid(copy, id + "-wainscot", Trim, x1, FloorY, z1, panelX2, 0.5f, panelZ2);
    }

    /// <summary>A window blind copy, hung at its window with its own colliders.</summary>
    private static CopyDefinition Blind(string id, Vector3 target, float yaw)
    {
        var copy = Copy(id, Blinds, BlindsPivot, target, yaw);
        // Clearing VisualOnly keeps the blind's own colliders, unlike other Copy results.
        copy.VisualOnly = false;
        return copy;
    }

    /// <summary>The wing's flat roof: the old roof rim is removed, collision blocks, a parapet rim and roof sheets are added, and two roof units sit on top.</summary>
    private static void Roof(WorldStateDefinition state, CopyDefinition geometry)
    {
        // Disables the old roof rim only within the wing's footprint over the old bay.
        state.Rules.Add(new ObjectRule
        {
            Id = "old-roof-inner-rim", Name = "UpperRoof", Parent = "Chinese restaurant",
            Side = WorldSide.Survey, Effect = ObjectEffect.Disable,
            Area = BoundsOf(-60.06f, 2.9255f, 136.1f, -55.74f, 3.04f, 141.26f),
        });

        // Roof collision fills RoofEdgeBottom to RoofCollisionTop over the three room areas,
        // slightly overhanging the shell.
        Block(geometry, "roof-south-collision", -60.04f, 135.80f, -53.78f, 137.82f);
        Block(geometry, "roof-east-collision", -55.82f, 137.75f, -53.78f, 141.25f);
        Block(geometry, "roof-north-collision", -60.22f, 141.18f, -53.78f, 145.20f);

        // Rim pieces run from RoofEdgeBottom to RoofRimTop; the junction and cap pieces close the
        // rim where it meets the old roof.
        Rim(geometry, "roof-rim-east", -54.08f, 135.8f, -53.78f, 145.2f);
        Rim(geometry, "roof-rim-south", -59.75f, 135.8f, -54.08f, 136.1f);
        Rim(geometry, "roof-rim-north", -60.22f, 144.9f, -54.08f, 145.2f);
        Rim(geometry, "roof-rim-west", -60.22f, 141.25f, -59.92f, 144.9f);
        Rim(geometry, "roof-rim-junction", -60.07f, 140.95f, -59.92f, 141.25f);
        Rim(geometry, "roof-rim-cap", -60.06f, 136.095f, -59.75f, 136.1f);

        // The sheets are 2 cm thick and sit inside the rim, from 2.905 to 2.926.
        Sheet(geometry, "roof-sheet-south", -60.09f, 136.1f, -54.08f, 138.08f);
        Sheet(geometry, "roof-sheet-east", -56.08f, 138.08f, -54.08f, 140.92f);
        Sheet(geometry, "roof-sheet-north", -59.92f, 140.92f, -54.08f, 144.9f);

        // Both roof units keep the pivot's height and are turned a quarter turn, 3.9 m apart along
        // z.
        state.Copies.Add(Copy("roof-caster-south", RoofCaster, RoofCasterPivot, new Vector3(-57.02f, RoofCasterPivot.y, 138.55f), yaw: 90f));
        state.Copies.Add(Copy("roof-caster-north", RoofCaster, RoofCasterPivot, new Vector3(-57.02f, RoofCasterPivot.y, 142.45f), yaw: 90f));
    }

    private static void Rim(CopyDefinition copy, string id, float x1, float z1, float x2, float z2)
    {
        Face(copy, id, RoofEdge, x1, RoofEdgeBottom, z1, x2, RoofRimTop, z2);
    }

    private static void Sheet(CopyDefinition copy, string id, float x1, float z1, float x2, float z2)
    {
        Face(copy, id, RoofTop, x1, 2.905f, z1, x2, 2.9259999f, z2);
    }

    private static void Block(CopyDefinition copy, string id, float x1, float z1, float x2, float z2)
    {
        copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Collision, Box = BoundsOf(x1, RoofEdgeBottom, z1, x2, RoofCollisionTop, z2) });
    }

    /// <summary>
    /// Kept out of line; it runs only when MapExpansionsFeatures.Fixtures is true.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void MakeOptional(ObjectMoveDefinition move) => move.Optional = true;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddSinkFixture(PropertyExtensionDefinition property)
    {
        // The fixture reuses the sink's path and covers the four SinkCells, the same cells
        // AddPlacementTiles leaves in place when the flag is on.
        var fixture = new PropertyFixtureDefinition { Id = "room-sink", Path = Sink };
        foreach (var cell in SinkCells) { var (gx, gz) = cell; fixture.Tiles.Add(new GridCoordinate(gx, gz)); }
        property.Fixtures.Add(fixture);
    }

    /// <summary>Every half-metre grid cell lying wholly inside the wing's rooms becomes a placement tile; the sink cells only when they are not a fixture.</summary>
    private static void AddPlacementTiles(PropertyExtensionDefinition property, bool sinkCellsAsTiles)
    {
        // The three room rectangles, plus a 1 m square alcove at x -60 to -59 and z 140 to 141.
        Bounds[] rooms =
        [
            BoundsOf(-60f, FloorY, 136f, -54f, 3f, 138f),
            BoundsOf(-56f, FloorY, 138f, -54f, 3f, 141f),
            BoundsOf(-60f, FloorY, 141f, -54f, 3f, 145f),
            BoundsOf(-60f, FloorY, 140f, -59f, 3f, 141f),
        ];
        // Each test allows 1 cm of tolerance, so cell edges lying exactly on a room boundary still
        // count as inside.
        bool Inside(float x, float z) => rooms.Any(r =>
            x >= r.min.x - 0.01f && x <= r.max.x + 0.01f && z >= r.min.z - 0.01f && z <= r.max.z + 0.01f);

        // The columns cover x -59.75 to -54.25 and the rows z 135.75 to 145.25, a little beyond
        // the rooms on each side.
        for (int gx = 10; gx <= 21; gx++)
        {
            for (int gz = 1; gz <= 20; gz++)
            {
                // A cell's centre is -64.75 + 0.5 gx by 135.25 + 0.5 gz. Cell (10, 18) is centred
                // at -59.75, 144.25, with corners inside the north room; row 1's corners reach z
                // 135.5, outside every room.
                float x = -64.75f + gx * 0.5f;
                float z = 135.25f + gz * 0.5f;
                // The four sink cells are dropped only when the flag is false.
                bool sinkCell = !sinkCellsAsTiles && gx >= 10 && gx <= 11 && gz >= 18 && gz <= 19;
                // All four corners and the centre must each lie in some room.
                if (!sinkCell
                    && Inside(x - 0.25f, z - 0.25f) && Inside(x + 0.25f, z - 0.25f)
                    && Inside(x - 0.25f, z + 0.25f) && Inside(x + 0.25f, z + 0.25f)
                    && Inside(x, z))
                {
                    property.Tiles.Add(new GridCoordinate(gx, gz));
                }
            }
        }
    }

    /// <summary>A visual copy of a template, moved so its source pivot lands on the target pivot after turning and scaling.</summary>
    private static CopyDefinition Copy(string id, string template, Vector3 sourcePivot, Vector3 targetPivot, float yaw = 0f, float scale = 1f)
    {
        // Example: a window copied with yaw 0 and scale 1 from WindowPivot to (-53.94, 1.462493,
        // 137.3). Subtracting its 6.575, 1.712493, 1.5 offset from PropertyPivot gives a local
        // point of (-60.515, -0.25, 135.8).
        return new CopyDefinition
        {
            Id = id, Template = template, Frame = Property, Scale = scale,
            At = new LocalPoint(targetPivot - Quaternion.Euler(0f, yaw, 0f) * (scale * (sourcePivot - PropertyPivot)), yaw),
            IndependentMesh = true, VisualOnly = true, Obstacle = false,
        };
    }

    private static void Remove(WorldStateDefinition state, string id, string name, string parent, Bounds area)
    {
        // Removal rules act on the survey side, matching the object's name and parent within the
        // area.
        state.Rules.Add(new ObjectRule { Id = id, Name = name, Parent = parent, Side = WorldSide.Survey, Effect = ObjectEffect.Remove, Area = area });
    }

    private static void Lamp(WorldStateDefinition state, string id, float x, float z, bool onSwitch)
    {
        // The ceiling fan is copied at its own 2.38 height. The lamp's range and intensity are set
        // here for both stages.
        var lamp = Copy(id, Property + "/Chinese Restaurant/CeilingFan", new Vector3(-62.5f, 2.38f, 138.3f), new Vector3(x, 2.38f, z));
        lamp.LightsOn = true;
        lamp.LightRange = 4f;
        lamp.LightIntensity = 3.5f;
        if (onSwitch)
            lamp.LightSwitch = RoomSwitch;
        state.Copies.Add(lamp);
    }

    /// <summary>A run of 2.5 m guardrail panels with a collision guard along its whole length.</summary>
    private static void FenceRun(WorldStateDefinition state, CopyDefinition geometry, string id, bool alongX, float cross, float start, float end, bool startPost = true, bool endPost = true)
    {
        // The extra 1 mm keeps a run that is an exact multiple of 2.5 m from losing a panel to
        // float rounding. For example, 9 m gives 3 panels with 1.5 m left over.
        int panels = (int)((end - start + 0.001f) / 2.5f);
        float rest = end - start - panels * 2.5f;
        bool partial = rest > 0.05f;
        // A leftover of more than 5 cm adds one more panel.
        int count = partial ? panels + 1 : panels;
        for (int i = 0; i < count; i++)
        {
            bool last = i == count - 1;
            // Panels are centred 1.25 m along from their start. The last panel is pushed back to
            // end flush with the run's end, so in the 9 m run it overlaps the third panel by 1 m.
            float along = (last ? end - 2.5f : start + i * 2.5f) + 1.25f;
            // The overlapping last panel sits 4 mm off the run line, so its faces do not lie in
            // the same plane as the panel it overlaps.
            float at = cross + (last && partial ? 0.004f : 0f);
            var target = alongX ? new Vector3(along, 0.45f, at) : new Vector3(at, 0.45f, along);
            var rail = Copy(id + "-guardrail-" + i, Fence, FencePivot, target, alongX ? 90f : 0f);
            // "FencePost" is dropped from a partial last panel, and from the first panel when
            // startPost is false.
            if (last && partial || i == 0 && !startPost)
                rail.Exclude.Add("FencePost");
            // The last panel keeps "FencePost.004" only with endPost. Other panels drop it, except
            // the second-to-last of a partial run that left at least 1 m.
            if (last ? !endPost : !(partial && i == count - 2 && rest >= 1f))
                rail.Exclude.Add("FencePost.004");
            state.Copies.Add(rail);
        }
        Guard(geometry, id + "-edge-guard", alongX, cross, start, end, FloorY);
    }

    private static void Guard(CopyDefinition copy, string id, bool alongX, float cross, float start, float end, float bottom)
    {
        // The guard is 14 cm thick and centred on the run line, reaching GuardTop along the whole
        // run, including the ends of partial panels.
        copy.Boxes.Add(new BoxDefinition
        {
            Id = id, Kind = BoxKind.Collision,
            Box = alongX
                ? BoundsOf(start, bottom, cross - 0.07f, end, GuardTop, cross + 0.07f)
                : BoundsOf(cross - 0.07f, bottom, start, cross + 0.07f, GuardTop, end),
        });
    }

    private static void SiteTable(WorldStateDefinition state, CopyDefinition geometry, string id, float x, float z, float yaw = 0f)
    {
        state.Copies.Add(Copy(id, FoldingTable, FoldingTablePivot, new Vector3(x, FloorY, z), yaw, TableScale));
        // The table's footprint at scale 0.9 is 2.268 by 1.098 m. Any non-zero yaw swaps the two
        // axes, as for a quarter turn.
        float halfLength = 1.134f;
        float halfWidth = 0.549f;
        float halfX = yaw == 0f ? halfLength : halfWidth;
        float halfZ = yaw == 0f ? halfWidth : halfLength;
        geometry.Boxes.Add(new BoxDefinition { Id = id + "-block", Kind = BoxKind.Collision, Box = BoundsOf(x - halfX, FloorY, z - halfZ, x + halfX, TableTop, z + halfZ) });
    }

    /// <summary>A timber frame wall: plates, a stud every metre and at each window's sides, sill and lintel studs and trim in the window openings.</summary>
    private static void FrameWall(CopyDefinition geometry, string id, bool alongX, float cross, float start, float end, float[] windows)
    {
        // Plates run from FloorY to -0.15 and from 2.36 to JoistBottom, 12 cm deep.
        Run(geometry, id + "-bottom-plate", Trim, alongX, cross, start, end, FloorY, -0.15f, 0.06f);
        Run(geometry, id + "-top-plate", Trim, alongX, cross, start, end, 2.36f, JoistBottom, 0.06f);

        // The sorted set merges duplicate positions and yields studs in ascending order, so index
        // numbers them along the wall.
        var studs = new SortedSet<float> { start, end };
        // Studs fall every metre from start + 1 while below end, plus one at each window side, 0.8
        // m from its centre.
        for (float at = start + 1f; at < end; at++)
            studs.Add(at);
        foreach (float window in windows)
        {
            studs.Add(window - 0.8f);
            studs.Add(window + 0.8f);
        }

        int index = 0;
        foreach (float at in studs)
        {
            // A metre stud within 0.75 of a window centre is split into a sill stud and a lintel
            // stud. On the east wall, 137.02 and 143.02 split for the windows at 137.3 and 143.
            if (!windows.Any(w => Math.Abs(at - w) < 0.75f))
            {
                Stud(geometry, id + "-stud-" + index, alongX, cross, at, FloorY, JoistBottom);
            }
            else
            {
                Stud(geometry, id + "-sill-stud-" + index, alongX, cross, at, FloorY, 0.91f);
                Stud(geometry, id + "-lintel-stud-" + index, alongX, cross, at, 2.01f, JoistBottom);
            }
            index++;
        }

        foreach (float window in windows)
        {
            // Sill and header rails span the 1.6 m between the window-side studs.
            Run(geometry, id + "-window-" + window + "-sill", Trim, alongX, cross, window - 0.8f, window + 0.8f, 0.86f, 0.9625f, 0.07f);
            Run(geometry, id + "-window-" + window + "-header", Trim, alongX, cross, window - 0.8f, window + 0.8f, 1.9625f, 2.12f, 0.07f);
        }
    }

    /// <summary>An exterior masonry wall cut around its windows; when finished, it gets an inner wallpaper finish and a wainscot.</summary>
    private static void Shell(CopyDefinition geometry, string id, bool alongX, float low, float high, float start, float end, float[] windows, bool finished, float finishStart, float finishEnd)
    {
        // Each window cuts a 1.48 m gap; sorting the windows keeps the segments in order along the
        // wall.
        var segments = new List<(float From, float To, bool Window)>();
        float from = start;
        foreach (float window in windows.OrderBy(x => x))
        {
            segments.Add((from, window - 0.74f, false));
            segments.Add((window - 0.74f, window + 0.74f, true));
            from = window + 0.74f;
        }
        segments.Add((from, end, false));

        // The east wall's long middle segment is split at 139.5 and 141.5, so the piece covering
        // 140.5 can carry the shared "east-finish" name.
        if (id == "east")
        {
            var split = new List<(float From, float To, bool Window)>();
            foreach (var segment in segments)
            {
                if (!segment.Window && segment.From < 139.5f && segment.To > 141.5f)
                {
                    split.Add((segment.From, 139.5f, false));
                    split.Add((139.5f, 141.5f, false));
                    split.Add((141.5f, segment.To, false));
                }
                else
                {
                    split.Add(segment);
                }
            }
            segments = split;
        }

        int index = 0;
        foreach (var segment in segments)
        {
            bool first = index == 0;
            string name = id + "-shell-" + index;
            index++;

            // Window segments keep masonry below 0.9725 and above 1.9525; other segments run from
            // WallBase to RoofEdgeBottom.
            if (segment.Window)
            {
                WallBox(geometry, name + "-below", Exterior, alongX, low, high, segment.From, segment.To, WallBase, 0.9725f);
                WallBox(geometry, name + "-above", Exterior, alongX, low, high, segment.From, segment.To, 1.9525f, RoofEdgeBottom);
            }
            else
            {
                WallBox(geometry, name, Exterior, alongX, low, high, segment.From, segment.To, WallBase, RoofEdgeBottom);
            }

            if (!finished)
                continue;

            // Shared segments take the plain id + "-finish" name, which stage 4's explicit
            // surfaces use. These are the first segment of the south and north walls, all of
            // west-north, and the east piece at 140.5; every other segment gets its own name +
            // "-finish".
            bool shared = id == "east"
                ? !segment.Window && segment.From < 140.5f && segment.To > 140.5f
                : id == "west-north" || first;
            // The finish is set on the wall's room-facing side: inward of low on the east and
            // north, and outward of high on the south and west-north. It is 6 cm thick on the east
            // and PlankThickness elsewhere.
            float inner = id == "east" ? low - 0.06f : id == "west-north" ? high : id == "north" ? low - PlankThickness : high;
            float outer = inner + (id == "east" ? 0.06f : PlankThickness);
            string finish = shared ? id + "-finish" : name + "-finish";
            // The first segment's finish starts at finishStart even before the segment itself. On
            // west-north, for example, it begins at 141, 5 cm before the shell's 141.05.
            float finishFrom = first ? finishStart : Math.Max(segment.From, finishStart);
            float finishTo = Math.Min(segment.To, finishEnd);

            if (segment.Window)
            {
                WallBox(geometry, finish + "-below", Wall, alongX, inner, outer, finishFrom, finishTo, FloorY, 0.9725f);
                WallBox(geometry, finish + "-above", Wall, alongX, inner, outer, finishFrom, finishTo, 1.9525f, CeilingY);
            }
            else
            {
                WallBox(geometry, finish, Wall, alongX, inner, outer, finishFrom, finishTo, FloorY, CeilingY);
            }

            // The wainscot stands 1.5 cm proud of both finish faces and rises to 0.5.
            if (alongX)
                Face(geometry, name + "-wainscot", Trim, finishFrom, FloorY, inner - 0.015f, finishTo, 0.5f, outer + 0.015f);
            else
                Face(geometry, name + "-wainscot", Trim, inner - 0.015f, FloorY, finishFrom, outer + 0.015f, 0.5f, finishTo);
        }
    }

    private static void Stud(CopyDefinition copy, string id, bool alongX, float cross, float at, float bottom, float top)
    {
        // A stud is 12 cm across the wall and 10 cm along it.
        WallBox(copy, id, Trim, alongX, cross - 0.06f, cross + 0.06f, at - 0.05f, at + 0.05f, bottom, top);
    }

    private static void Run(CopyDefinition copy, string id, string material, bool alongX, float cross, float start, float end, float bottom, float top, float halfDepth)
    {
        WallBox(copy, id, material, alongX, cross - halfDepth, cross + halfDepth, start, end, bottom, top);
    }

    /// <summary>
    /// Turns wall-relative extents into a Solid, putting start and end on x or z according to
    /// alongX.
    /// </summary>
    private static void WallBox(CopyDefinition copy, string id, string material, bool alongX, float low, float high, float start, float end, float bottom, float top)
    {
        if (alongX)
        {
            Solid(copy, id, material, start, bottom, low, end, top, high);
            return;
        }
        Solid(copy, id, material, low, bottom, start, high, top, end);
    }

    private static void Post(CopyDefinition copy, string id, float x, float z, float top)
    {
        Solid(copy, id, Trim, x - 0.06f, FloorY, z - 0.06f, x + 0.06f, top, z + 0.06f);
    }

    private static void AddSurface(PropertyExtensionDefinition property, string id, string box, PropertySurfaceKind kind, PropertySurfaceFace face)
    {
        // Every surface names the "fitted-wing" copy, so its BoxId must match a box in that copy.
        // The default faces are cleared so only the given face is valid.
        var surface = new PropertySurfaceDefinition { Id = id, CopyId = "fitted-wing", BoxId = box, SurfaceType = kind };
        surface.ValidFaces.Clear();
        surface.ValidFaces.Add(face);
        property.Surfaces.Add(surface);
    }

    /// <summary>A visible box with a matching collision box.</summary>
    private static void Solid(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        Face(copy, id, material, x1, y1, z1, x2, y2, z2);
        // The collider takes the id with a "-collision" suffix, which the stage 4 surfaces and the
        // finish filter depend on.
        copy.Boxes.Add(new BoxDefinition { Id = id + "-collision", Kind = BoxKind.Collision, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
    }

    /// <summary>A visible box only.</summary>
    private static void Face(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        // The tiling comes from TileOf according to the material name.
        copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Visual, Material = material, TileMetres = TileOf(material), Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
    }

    /// <summary>
    /// Names not listed, Brick among them, give 0.
    /// </summary>
    private static float TileOf(string material) => material switch
    {
        Wall => 1.2f,
        Wood => 2f,
        Trim => 1f,
        Exterior or RoofEdge or RoofTop => 2.5f,
        _ => 0f,
    };

    private static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        var bounds = default(Bounds);
        // SetMinMax derives the centre and extents from the two corners, so the first corner must
        // be the lower one on each axis.
        bounds.SetMinMax(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));
        return bounds;
    }
}
