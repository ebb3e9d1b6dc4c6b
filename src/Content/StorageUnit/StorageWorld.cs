/*
 * Builds the MapExpansions definition for the storage unit's upper level and registers it once,
 * along with a grid check on WorldStateApplied and the dock registration. Create turns each id in
 * States into a WorldStateDefinition through BuildState. BuildState gives every state a fresh
 * upper-level CopyDefinition, which the helpers fill with visual and collision boxes, and adds it
 * after all other copies. Scene props are placed by Copy, which measures a template pivot against
 * the Sweatshop frame; ObjectRule entries remove, hide, carve or replace existing warehouse
 * objects; PropertyExtensionDefinitions add placement tiles, bounds and wall surfaces. A state's
 * level is its index in States plus one, and each helper checks that level to decide what to add,
 * so apart from the _registered flag every state is built from constants alone.
 */
using System.Collections.Generic;
using MapExpansions;
using UnityEngine;

namespace Based.Content.StorageUnit;

/// <summary>
/// Adds the upper floor, its external stair and the rooms beyond it to the
/// storage unit, as seven world states that build on each other.
/// </summary>
public static class StorageWorld
{
    /// <summary>
    /// Every box-built copy (the upper-level geometry, rubble layers, stair rails, soffit and
    /// underside blocks) uses this path as both template and frame, with AnchorPoint as its
    /// reference. The upper-level copy sits At AnchorPoint itself, while the rails and soffit draw
    /// their boxes out from AnchorPoint and move At to the rail foot.
    /// </summary>
    private const string Anchor = "@Properties/StorageUnit/InteriorSpawnPoint";
    /// <summary>
    /// Frame of every template prop placed through Copy; FramePivot is the point in this frame that
    /// Copy subtracts from each source pivot.
    /// </summary>
    private const string Frame = "@Properties/Sweatshop";
    private const string Stair =
        "@Properties/DocksWarehouse/IndustrialShed/dockshed/Stairs (1)";

    private static readonly Vector3 AnchorPoint = new(-5.25f, 0.1f, 104.876f);

    private const float StairYaw = 30f;
    private const float StairScale = 1f;
    private static readonly Vector3 FramePivot = new(-62.5f, -0.25f, 138f);
    /// <summary>
    /// Source pivot of the stair template, paired with the landing-side target in StairAndLanding.
    /// StairRise over StairRun is the flight's slope, 3.05 / 5.43 ≈ 0.562 (about 29.3°), and both
    /// Nosing helpers and the rail pitch derive from these two values.
    /// </summary>
    private static readonly Vector3 StairTop = new(-90.87f, 0.83f, -54.3f);
    private const float StairRise = 3.05f;
    private const float StairRun = 5.43f;
    private const float FirstTread = 0.2f;
    private const float StairInto = 0.15f;
    private const float StairDrop = 0.01f;
    /// <summary>
    /// The same bounds are carved from the Main and Block walls in Doorway and listed as an opening
    /// of the unit-room rule, so changing DoorCut moves all three holes together.
    /// </summary>
    private static readonly Bounds DoorCut = BoundsOf(
        -9.3f, 3.31f, 104.85f, -8.7f, 5.65f, 106.10f);
    private static readonly Vector3 DoorHinge = new(-5.78f, 0.10f, 103.90f);
    private const string DoorRoot = "@Properties/StorageUnit/Industrial Metal Door (2)";
    private const string Fence = "Map/Hyland Point/Region_Northtown/Storage warehouse/Storage warehouse/OutdoorFence";
    private static readonly Vector3 FencePost = new(-2.10f, 3.25f, 101.79f);
    private static readonly Vector3 RailEnd = new(-2.10f, 3.25f, 103.69f);
    private const string LampModel = "Map/Hyland Point/Region_Northtown/Storage warehouse/Storage Unit/FluroBar (1)";
    private static readonly Vector3 LampPivot = new(-6.52f, 2.87f, 107.23f);
    private const float LampRange = 6f;
    private const float LampIntensity = 2.8f;
    /// <summary>
    /// Target pivot height for every lamp, loft, east, south and work lights alike; only x and z
    /// vary per lamp.
    /// </summary>
    private const float LampY = 5.967f;
    private const string RoomSwitch = "Map/Hyland Point/Region_Northtown/Storage warehouse/Storage Unit/ModularSwitch";
    private static readonly Vector3 SwitchPivot = new(-4.62f, 1.3f, 104.78f);
    private const float SwitchHeight = 1.2f;
    /// <summary>
    /// Switch ids are also copy ids: WallSwitch uses one as the switch copy's Id, and Lamp links a
    /// lamp to it as "copy:" plus the id.
    /// </summary>
    private const string LoftSwitch = "loft-switch";
    private const string EastSwitch = "east-switch";
    private const string SouthSwitch = "south-switch";
    private static readonly Vector3 PalletPivot = new(
        -57.9526f, -0.348f, 143.1308f);
    private static readonly Vector3 PlankPivot = new(
        -131.62f, -3f, 69.53f);
    /// <summary>
    /// UpperGridExtensionId names the loft extension built in Gallery on grid index 0, and
    /// UpperGridIndex is the grid the east and south extensions use. LoftShiftX moves loft tiles to
    /// x 11..23, and SouthShiftY starts south tiles at row 20, one row past the east room's rows
    /// 0..19.
    /// </summary>
    public const string UpperGridExtensionId = "storage-east-floor";
    internal const string OldLoftGridId = "storage-loft-floor";
    internal const string OldSouthGridId = "storage-south-floor";
    internal const int UpperGridIndex = 1;
    internal const int LoftShiftX = 11;
    internal const int SouthShiftY = 20;
    private static readonly Vector3 BricksPivot = new(169.16f, 10.12f, -43.91f);
    private static readonly Vector3 BarrelsPivot = new(171.41f, 10.15f, -42.39f);
    private static readonly Vector3 GeneratorPivot = new(-127.05f, -4f, 94.47f);
    private const float GridZ = 113.55f;
    private const float GalleryEdge = 103.80f;
    private const float GalleryRailZ = 103.76f;
    private const float WallSkin = 0.004f;
    private static readonly Vector3 SignPivot = new(-135.09f, -4.26f, 93.17f);
    private static readonly Vector3 ConePivot = new(-132.98f, -3.77f, 99.88f);
    private static readonly Vector3 FoldingTablePivot = new(-142.02f, -3.9f, 50.01f);
    private const string FoldingTable = "Map/SpecialCustomerCamps/BikerCamp/Container/Props/Table_Foldout/Table_Foldout_LOD0";
    private const float TableScale = 0.9f;
    private static readonly Vector3 FireDrumPivot = new(-96.49f, -4.06f, 59.52f);
    private const string Camp = "Map/Hyland Point/Region_Westville/Encampment/";
    private static readonly Vector3 TrashCanPivot = new(-94.74f, -4.03f, 59.14f);
    private static readonly Vector3 TrashDrumPivot = new(-91.39f, -3.89f, 62.26f);
    private static readonly Vector3 CratePivot = new(-91.51f, -4f, 57.01f);
    private static readonly Vector3 JerryCanPivot = new(-95.21f, -4.05f, 58.92f);
    private static readonly Vector3 BucketPivot = new(-95.43f, -3.28f, 58.37f);
    private const float BucketUprightDrop = 0.20f;
    private static readonly Vector3 GasBottlePivot = new(-95.93f, -4f, 54.7f);
    private static readonly Vector3 CinderblockPivot = new(-96.74f, -4.08f, 59.92f);
    private static readonly Vector3 FireDrumAt = new(-12.35f, 0f, 102.35f);
    /// <summary>
    /// Works out to (-12.35, 0.85, 102.35): 0.85 m above the yard fire drum's target pivot.
    /// </summary>
    internal static readonly Vector3 FireSpot = FireDrumAt + new Vector3(0f, 0.85f, 0f);
    /// <summary>
    /// Order sets the level, index plus one, so "a-stair" is level 1 and "c-complete" level 7.
    /// Create and LevelOf both read this array, so reordering it changes which pieces each id
    /// receives.
    /// </summary>
    internal static readonly string[] States = { "a-stair", "a-door", "a-complete", "b-open", "b-complete", "c-open", "c-complete" };

    /// <summary>
    /// Both null and an id not in States give 0, since IndexOf returns -1 there; "b-open" gives 4.
    /// </summary>
    internal static int LevelOf(string state) {
        return state == null ? 0 : System.Array.IndexOf(States, state) + 1;
    }

    /// <summary>
    /// Only levels 0 through 6 have a spot, each with yaw 0; level 7 and any other value give null.
    /// </summary>
    internal static (Vector3 At, float Yaw)? SparkSpot(int level) {
        return level switch {
            0 => (new Vector3(-9.4f, 2.2f, 102f), 0f),
            1 => (new Vector3(-9.4f, 4.4f, 105.475f), 0f),
            2 => (new Vector3(-6.5f, 5.55f, 104f), 0f),
            3 => (new Vector3(-2.15f, 4.75f, 108.8f), 0f),
            4 => (new Vector3(0.15f, 4.75f, 110.6f), 0f),
            5 => (new Vector3(-1f, 4.65f, 104.05f), 0f),
            6 => (new Vector3(0.56f, 4.65f, 102.6f), 0f),
            _ => null
        };
    }

    const string Metal = "metal_darkgrey_mat";
    const float UpperY = 3.25f;
    const float LandingTop = 3.3f;
    const float LandingBottom = 3.2f;
    const float LandingDeck = 3.294f;
    internal const float UpperFloor = 3.25f;
    internal const float LandingFloor = 3.30f;
    const float LandingWest = -10.75f;
    const float LandingEast = -9.01f;
    const float LandingSouth = 104.80f;
    const float LandingNorth = 106.30f;
    const float LandingRail = -10.62f;
    const float RailTop = 4.35f;
    const float GuardTop = 4.40f;
    const float GuardHeight = 1.25f;

    private const float UnitWest = -8.75f;
    private const float UnitEast = -2.05f;
    private const float UnitSouth = 103.80f;
    /// <summary>
    /// Works out to 113.80. UnitWest, UnitEast, UnitSouth, UnitNorth and UnitTop bound the
    /// aluminium unit that Doorway hides and relines.
    /// </summary>
    private const float UnitNorth = 103.80f + 10.00f;
    private const float UnitTop = 6.25f;
    const float LiningGap = 0.01f;

    /// <summary>
    /// Works out to -1.98, 7 cm east of UnitEast; the walkway corner post in Gallery ends there.
    /// </summary>
    const float CornerPostEast = UnitEast + 0.07f;
    private const string UnitSheet = "alum sheet med grey";
    const string FloorSheet = "metal_mediumgrey_mat";
    const float FacesBack = -2.25f;
    const float LoftCeiling = 6.0f;
    const float WindowSouth = 104.85f;
    const float WindowNorth = 106.10f;
    const float DoorSill = UpperFloor + 0.06f;
    const float DoorHead = 5.65f;
    const float DoorLeafWidth = 1.06f;
    const float DoorLeafHeight = 2.10f;
    const float DoorGap = 0.006f;
    /// <summary>
    /// Works out to 1.072, the leaf plus a 6 mm gap each side. DoorSouth centres that width between
    /// the window jambs, (104.85 + 106.10) / 2 - 0.536 = 104.939, and DoorNorth gives 106.011, so
    /// the jambs in Doorway fill 104.83..104.939 and 106.011..106.12.
    /// </summary>
    const float DoorClear = DoorLeafWidth + 2 * DoorGap;
    /// <summary>The door opening, centred between the window jambs.</summary>
    const float DoorSouth = (WindowSouth + WindowNorth) / 2f - DoorClear / 2f;
    const float DoorNorth = DoorSouth + DoorClear;
    const float JerryCanFlatLift = 0.08f;
    const float WallBottom = 3.3f;
    const float WallTop = 5.95f;
    const float BarSpace = 0.19f;
    const float UnitThreeFront = -1.76f;
    /// <summary>
    /// Works out to 101.79 - 0.76 = 101.03. LadderSouth and LadderNorth bound the gap SouthOpen
    /// leaves between its two walkway kerbs, and LadderOpening starts its short north rail just
    /// past this value.
    /// </summary>
    static readonly float LadderNorth = FencePost.z - 0.76f;
    const float LadderSouth = 99.89f;
    const float RailLift = 0.02f;
    const float SwitchProud = 0.034f;
    /// <summary>
    /// Two heights crossed with two partition z values give LadderOpening four bracket and plate
    /// pairs.
    /// </summary>
    static readonly float[] BracketHeights = { 1f, 2.3f };

    public const string EastExtensionId = "storage-east-room";
    const float EastFront = 0.25f;
    /// <summary>
    /// Works out to 3.25; Navigation, the trusses and the loft ceiling reach this far from level 5.
    /// </summary>
    const float EastWall = EastFront + 3.0f;

    const float SiteWallHeight = 2.75f;
    const float EastGridX = 3f;
    const string Wood = "wood planks medium brown mat";
    const string Trim = "wood brown";
    const string Brick = "brick dark light orange";
    const string Pallet = "Map/Hyland Point/Region_Northtown/North Waterfront/Pallet Prop (2)";
    const string Plank = "Map/Hyland Point/Region_Westville/Tattoo Parlour New/Interior/GameObject/SM_Prop_Plank_01";
    const float PalletDeck = 0.2f;
    const float PlankThickness = 0.04f;
    const string ManorSite = "@Properties/Manor/Construction/";
    const string BuildSite = "Map/Hyland Point/Region_Westville/Construction Site/";
    const float ConeCentre = 0.23f;
    const float EastLampX = 0.6f;

    public const string SouthExtensionId = "storage-south-room";
    private const float SouthEnd = 94f;
    private const float SouthUnitNorth = 101.5f;
    private const float SouthGridZ = UnitSouth - 0.25f;
    const float ElevatorWest = 0.71f;
    const float SouthWall = 94.30f;
    /// <summary>North face of the enclosed south room.</summary>
    const float SouthRoomNorth = 101.30f;
    const float KerbEdge = -1.75f;
    const float KerbHeight = 0.1f;
    const float KerbBack = -2.08f;
    const float SouthLampX = 1.1f;

    /// <summary>
    /// Set only after MapExpansions accepts the definition, so a failed Register leaves it false
    /// and a later call tries again.
    /// </summary>
    private static bool _registered;

    /// <summary>Registers the upper level's world states with MapExpansions, once.</summary>
    public static void Register() {
        if (_registered) {
            return;
        }
        // A false result throws before the flag, the event subscription and the dock registration,
        // so none of them happen for a rejected definition.
        if (!MapExpansionsApi.Register(Create())) {
            throw new System.InvalidOperationException(
                "Based could not register the Storage Unit world states; inspect the MapExpansions validation errors.");
        }
        _registered = true;
        // Because of the early return above, this subscription happens once however often Register
        // is called.
        MapExpansionsApi.WorldStateApplied += StorageGridMigration.CheckUpperGridIndex;
        StorageDock.Register();
    }

    /// <summary>
    /// The upper level's seven world states, each building on the previous one.
    /// </summary>
    public static ExpansionDefinition Create() {
        var expansion = new ExpansionDefinition {
            Id = "based_storage_upper",
            DisplayName = "Storage Unit upper level",
            Version = "0.1.0",
            Source = null
        };
        // Levels are 1-based to match LevelOf, so BuildState's threshold checks compare against
        // the same numbers.
        for (var level = 0; level < States.Length; level++) {
            expansion.WorldStates.Add(BuildState(States[level], level + 1));
        }
        return expansion;
    }

    private static WorldStateDefinition BuildState(string id, int level) {
        var state = new WorldStateDefinition { Id = id };
        // A fresh upper-level copy per state: every helper given geometry writes its boxes here,
        // so no two states share a box list.
        var upper = new CopyDefinition {
            Id = "upper-level", Template = Anchor, Frame = Anchor,
            At = new LocalPoint(AnchorPoint), OwnMesh = false, Obstacle = false
        };
        // Pieces accumulate by threshold: the stair for all levels, doorway from 2, gallery from
        // 3, walkway from 4, east room from 5, south opening and ladder end from 6, south room at
        // 7. Several helpers also branch on level, so a later level can change pieces first added
        // earlier, such as the gallery beam reaching EastFront from level 5.
        StairAndLanding(state, upper);
        if (level >= 2) {
            Doorway(state, upper, level);
        }
        Navigation(state, level);
        if (level >= 3) {
            Gallery(state, upper, level);
        }
        if (level >= 4) {
            WalkwayOpen(state, upper, level);
        }
        if (level >= 5) {
            EastRoom(state, upper);
        }
        if (level >= 6) {
            SouthOpen(state, upper);
        }
        if (level >= 6) {
            LadderOpening(state, upper);
        }
        if (level >= 7) {
            SouthRoom(state, upper);
        }
        SiteProps(state, upper, level);
        // Added after every helper has run, so this copy carries the state's full set of boxes.
        state.Copies.Add(upper);
        return state;
    }

    /// <summary>
    /// Debris and construction props: a yard by the stair foot, then per level
    /// the stock, tools and clutter of the area currently being built.
    /// </summary>
    private static void SiteProps(WorldStateDefinition state, CopyDefinition geometry, int level) {
        // The yard drum and two cinderblocks appear in every state; the extra yard clutter below
        // joins from level 3 and stays.
        state.Copies.Add(Copy(
            "yard-fire-drum", Camp + "DrumFirepit", FireDrumPivot,
            FireDrumAt, 17));
        Cinderblock(state, "yard-cinderblock-a", -12.95f, 0f, 102.85f, 23f);
        Cinderblock(state, "yard-cinderblock-b", -11.70f, 0f, 102.05f, -38f);
        if (level >= 3) {
            state.Copies.Add(Copy(
                "yard-trash-can", Camp + "Trash Can Prop", TrashCanPivot,
                new(-10.92f, 0f, 102.60f), 33f));
            state.Copies.Add(Copy(
                "yard-trash-drum", Camp + "Liquid Drum Hollow with trash", TrashDrumPivot,
                new(-11.05f, 0f, 101.85f), -61f));
            state.Copies.Add(Copy(
                "yard-crate", Camp + "Wood Crate Prop (1)", CratePivot,
                new(-12.60f, 0f, 99.60f), 52f));
            state.Copies.Add(Copy(
                "yard-cinderblock-tilted", Camp + "Cinderblock (1)", CinderblockPivot,
                new(-12.05f, 0.04f, 99.35f), 141f, tilt: new(0f, 0f, 14f)));
        }
        // Only the stage being built gets props: the outside site at levels 1 and 2, the loft at
        // 2, the walkway at 4, the south room at 6. Levels 3, 5 and 7 add none here, so a stage's
        // stock, tools and their collision blocks are absent from later states.
        switch (level) {
            case 1:
                Outside(state);
                state.Copies.Add(Copy("outside-barrels", ManorSite + "SM_Prop_BarrelStack_01", BarrelsPivot, new(-12.30f, 0f, 98.60f), 8f));
                break;
            case 2:
                Outside(state);
                Stock(state, geometry, "loft",
                    -3.30f, UpperFloor, 112.70f, 12);
                state.Copies.Add(Copy(
                    "loft-barrels", ManorSite + "SM_Prop_BarrelStack_01", BarrelsPivot,
                    new(-7.88f, UpperFloor, 112.93f), 5f));
                state.Copies.Add(Copy(
                    "loft-generator",
                    BuildSite + "SM_Prop_Generator_01",
                    GeneratorPivot, new(-3.25f, UpperFloor, WindowSouth), -7f));
                SiteTable(state, geometry, "loft-table",
                    -5.50f, UpperFloor, 108.80f, 4f);
                Clutter(state, geometry, "loft-trash-can",
                    Camp + "Trash Can Prop", TrashCanPivot, -6.55f, UpperFloor, 113.25f, 37f,
                    0.32f, 0.77f);
                Clutter(state, geometry, "loft-crate",
                    Camp + "Wood Crate Prop (1)", CratePivot, -8.20f, UpperFloor,
                    111.45f, 14f, 0.45f, 0.80f);
                Clutter(state, geometry, "loft-gas-bottle",
                    Camp + "Gas Bottle Prop (1)", GasBottlePivot,
                    -2.48f, UpperFloor, 106.14f, 21f, 0.32f, 0.72f);
                // JerryCanFlat rolls the can 90° about z so it lies on its side, and its pivot
                // height 3.33 is given directly, unlike the walkway can, which has no tilt and
                // stands at UpperFloor.
                state.Copies.Add(Copy(
                    "loft-jerry-can", Camp + "Jerry Can", JerryCanPivot,
                    new(-3.90f, 3.33f, 104.30f), 68f, tilt: JerryCanFlat));
                // Buckets are lowered by BucketUprightDrop (0.20 m) below the floor they stand on.
                state.Copies.Add(Copy(
                    "loft-bucket", Camp + "SM_Prop_Bucket_01", BucketPivot,
                    new(-3.98f, UpperFloor - BucketUprightDrop, 108.30f), 133f));
                Cinderblock(state, "loft-cinderblock-a",
                    -5.90f, UpperFloor, 113.40f, 11f);
                Cinderblock(state, "loft-cinderblock-b",
                    -8.35f, UpperFloor, 110.25f, 71f);
                Cinderblock(state, "loft-cinderblock-c",
                    -2.45f, UpperFloor, 110.95f, -26f);
                // Each pile's seed fixes its layout: door-rubble uses LoftShiftX (11), the stray
                // and landing piles 23 and 37.
                RubblePile(state, "door-rubble",
                    -8.20f, UpperFloor, 107.00f, 0.35f, LoftShiftX);
                RubblePile(state, "door-rubble-stray",
                    -7.55f, UpperFloor, 105.25f, 0.14f, 23);
                RubblePile(state, "landing-rubble",
                    -9.85f, LandingDeck, 106.00f, 0.14f, 37);
                WorkLight(state, "loft-work-light", -5.50f, 108.80f);
                break;
            case 4:
                Stock(state, geometry, "walkway",
                    -1f, UpperFloor, 112.9f, 8);
                state.Copies.Add(Copy(
                    "walkway-barrels", ManorSite + "SM_Prop_BarrelStack_01", BarrelsPivot,
                    new(-0.6f, UpperFloor, 104.9f), 0f));
                state.Copies.Add(Copy(
                    "walkway-generator",
                    BuildSite + "SM_Prop_Generator_01",
                    GeneratorPivot, new(-1.55f, UpperFloor, 106.45f), 8f));
                SiteTable(state, geometry, "walkway-table",
                    -0.420f, UpperFloor, 108.800f, 86f);
                state.Copies.Add(Copy(
                    "walkway-jerry-can", Camp + "Jerry Can", JerryCanPivot,
                    new(-0.35f, UpperFloor, 106.35f), 152f));
                Clutter(state, geometry, "walkway-gas-bottle",
                    Camp + "Gas Bottle Prop (1)", GasBottlePivot,
                    -1.93f, UpperFloor, 111.62f, -29f, 0.32f, 0.72f);
                Clutter(state, geometry, "walkway-trash-can",
                    Camp + "Trash Can Prop", TrashCanPivot, -1.88f, UpperFloor, 109.95f, -19f,
                    0.32f, 0.77f);
                state.Copies.Add(Copy(
                    "walkway-bucket", Camp + "SM_Prop_Bucket_01", BucketPivot,
                    new(-1.86f, UpperFloor - BucketUprightDrop, 110.70f), 47f));
                Cinderblock(state, "walkway-cinderblock",
                    -1.70f, UpperFloor, 107.60f, 41f);
                break;
            case 6:
                Stock(state, geometry, "south", 2.4f,
                    UpperFloor, 95.15f, 4);
                state.Copies.Add(Copy(
                    "south-barrels", ManorSite + "SM_Prop_BarrelStack_01", BarrelsPivot,
                    new(2.35f, 3.25f, 100.40f), 8f));
                state.Copies.Add(Copy(
                    "south-generator",
                    BuildSite + "SM_Prop_Generator_01",
                    GeneratorPivot, new(0.93f, 3.25f, 94.93f), -14f));
                SiteTable(state, geometry, "south-table",
                    2.60f, 3.25f, 98.30f, 93f);
                WorkLight(state, "south-work-light", SouthLampX, 97.70f);
                state.Copies.Add(Copy(
                    "south-jerry-can", Camp + "Jerry Can", JerryCanPivot,
                    new(1.23f, 3.33f, 95.36f), 107f, tilt: JerryCanFlat));
                Clutter(state, geometry, "south-gas-bottle",
                    Camp + "Gas Bottle Prop (1)", GasBottlePivot,
                    0.73f, 3.25f, 96.45f, 24f, 0.32f, 0.72f);
                state.Copies.Add(Copy(
                    "south-bucket", Camp + "SM_Prop_Bucket_01", BucketPivot,
                    new(1.05f, UpperFloor - BucketUprightDrop, 97.10f), -58f));
                Cinderblock(state, "south-cinderblock-a",
                    1.63f, UpperFloor, 97.42f, 17f);
                Cinderblock(state, "south-cinderblock-b",
                    1.60f, UpperFloor, 98.20f, 63f);
                break;
        }
    }

    /// <summary>
    /// Only a visual copy; unlike Clutter, no collision block is added.
    /// </summary>
    static void Cinderblock(WorldStateDefinition state, string id,
        float x, float floor, float z, float yaw) {
        state.Copies.Add(Copy(id,
            Camp + "Cinderblock (1)", CinderblockPivot,
            new(x, floor, z), yaw));
    }

    /// <summary>
    /// A copied prop with a square collision block of the given half size and height.
    /// </summary>
    static void Clutter(WorldStateDefinition state, CopyDefinition geometry,
        string id, string template, Vector3 pivot, float x, float floor,
        float z, float yaw, float half, float height) {
        // Copy makes the prop visual only, so its collision comes from a square Block on the
        // shared geometry copy: half 0.32 and height 0.77 give a 0.64 m square column 0.77 m tall,
        // centred on the target pivot.
        state.Copies.Add(Copy(id, template, pivot, new(x, floor, z), yaw));
        Block(geometry, id + "-block", x - half, floor, z - half,
            x + half, floor + height, z + half);
    }

    /// <summary>
    /// The ground outside the unit: a site sign, traffic cones and a brick stack.
    /// </summary>
    private static void Outside(WorldStateDefinition state) {
        state.Copies.Add(Copy("site-sign", BuildSite + "CS_sign_02",
            SignPivot, new(-11.25f, -0.05f, 99.60f), -10f));
        // The third cone takes LandingWest as its x, so it stands at the landing's west edge.
        var cones = new[] {
            new Vector2(-10.85f, 95.30f), new Vector2(-9.55f, 95.30f),
            new Vector2(LandingWest, 97.90f)
        };
        for (var number = 0; number < cones.Length; number++) {
            state.Copies.Add(Copy("site-cone-" + number,
                BuildSite + "TrafficCone/trafficcone",
                ConePivot, new(cones[number].x, 0.20f, cones[number].y), 0f));
        }
        // Scale 0.75 shrinks the bricks and, through Copy, also scales the pivot offset, so the
        // stack still lands on its target.
        state.Copies.Add(Copy("outside-bricks", ManorSite + "SM_Prop_Brick_Stack_01",
            BricksPivot, new(-9.75f, 0f, 96.50f), 0f, 0.75f));
    }

    /// <summary>
    /// A pallet with its collision block and a stack of planks on top, four per layer.
    /// </summary>
    private static void Stock(WorldStateDefinition state, CopyDefinition geometry,
        string id, float x, float floor, float z, int planks) {
        state.Copies.Add(Copy(id + "-pallet", Pallet, PalletPivot,
            new(x, floor, z), 0f));
        // The block is 1.56 m square and 0.55 m tall around the pallet's target; the planks get no
        // collision of their own.
        Block(geometry, id + "-pallet-block", x - 0.78f, floor, z - 0.78f,
            x + 0.78f, floor + 0.55f, z + 0.78f);
        // Twelve fixed x offsets, one per plank index, so the plank count must be at most 12;
        // callers pass 12, 8 and 4.
        var jitter = new[] {
            0.015f, -0.025f, 0.005f, -0.010f, 0.030f, -0.015f, 0.010f, -0.030f,
            0.020f, 0.000f, -0.020f, 0.025f
        };
        for (var number = 0; number < planks; number++) {
            // Four planks per layer: number / 4 is the layer and number % 4 the slot. Plank 5 is
            // layer 1, slot 1: height floor + 0.2 + 0.04 × 1.5 = floor + 0.26, z offset (1 - 1.5)
            // × 0.125 = -0.0625, x offset -0.015. Slots sit at z offsets -0.1875, -0.0625, 0.0625
            // and 0.1875.
            state.Copies.Add(Copy(id + "-plank-" + number, Plank, PlankPivot,
                new(x + jitter[number], floor + 0.2f + PlankThickness * (0.5f + number / 4),
                    z + (number % 4 - 1.5f) * 0.125f), 90f));
        }
    }

    /// <summary>
    /// A copied folding table with its collision block and a paper plan on top.
    /// </summary>
    private static void SiteTable(WorldStateDefinition state, CopyDefinition geometry,
        string id, float x, float floor, float z, float yaw) {
        state.Copies.Add(Copy(id, FoldingTable, FoldingTablePivot, new(x, floor, z), yaw,
            TableScale));
        // Half length and half depth of the table's footprint; top works out to floor + 0.675 at
        // TableScale 0.9.
        const float half = 1.134f;
        const float depth = 0.549f;
        var top = floor + 0.75f * TableScale;
        // DeltaAngle wraps, so yaw 86 or 93 counts as along and the long half 1.134 goes on z,
        // while yaw 4 keeps it on x.
        var along = Mathf.Abs(Mathf.DeltaAngle(yaw, 90f)) < 45f;
        var halfX = along ? depth : half;
        var halfZ = along ? half : depth;
        Block(geometry, id + "-block", x - halfX, floor, z - halfZ, x + halfX, top, z + halfZ);
        // The plan's half extents swap with the table's, so the paper's 0.5 m side follows the
        // table's long side. The paper starts 2 mm above the top and is 2 mm thick, up to top +
        // WallSkin.
        var near = along ? 0.16f : 0.25f;
        var far = along ? 0.25f : 0.16f;
        Face(geometry, id + "-plan", "clipboard_paper_mat", x - near, top + 0.002f, z - far,
            x + near, top + WallSkin, z + far);
    }

    private static void WorkLight(WorldStateDefinition state, string id, float x, float z) {
        state.Copies.Add(Lamp(id, x, z));
    }
    /// <summary>
    /// Every lamp is a lit copy of LampModel at LampY; one made without lightSwitch, as WorkLight
    /// does, gets no LightSwitch link.
    /// </summary>
    private static CopyDefinition Lamp(string id, float x, float z, string lightSwitch = null) {
        var lamp = Copy(id, LampModel, LampPivot, new(x, LampY, z));
        lamp.LightsOn = true;
        lamp.LightRange = LampRange;
        lamp.LightIntensity = LampIntensity;
        if (lightSwitch != null) {
            lamp.LightSwitch = "copy:" + lightSwitch;
        }
        return lamp;
    }

    /// <summary>
    /// A small pile of brick and sheet debris, scattered from a fixed seed in
    /// three turned layers; overlapping pieces are nudged apart.
    /// </summary>
    static void RubblePile(WorldStateDefinition state, string id,
        float x, float floor, float z, float radius, int seed) {
        // A local Random seeded with seed makes the pile come out the same on every build.
        var random = new System.Random(seed);
        float Between(float from, float to) {
            return from + (float)random.NextDouble() * (to - from);
        }
        var centre = new Vector3(x, floor, z);
        var placed = new List<RubblePiece>();
        for (var turn = 0; turn < 3; turn++) {
            var yaw = Between(0f, 180f);
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            // Each turn is its own Anchor copy turned by yaw. Its pivot is the centre minus the
            // yawed offset from centre to AnchorPoint, so the turn swings the pieces about the
            // pile centre rather than about AnchorPoint.
            var copy = new CopyDefinition {
                Id = id + "-" + turn, Template = Anchor, Frame = Anchor,
                OwnMesh = false, Obstacle = false,
                At = new LocalPoint(centre - Quaternion.Euler(0f, yaw, 0f) * (centre - AnchorPoint), yaw)
            };
            // At least two pieces per turn: radius 0.35 gives (int)6.3 = 6, radius 0.14 gives
            // (int)2.52 = 2.
            var count = System.Math.Max(2, (int)(radius * 18f));
            for (var number = 0; number < count; number++) {
                var angle = Between(0f, Mathf.PI * 2f);
                // The square root spreads pieces evenly over the disc's area instead of bunching
                // them near the centre.
                var span = radius * Mathf.Sqrt(Between(0f, 1f));
                var px = x + Mathf.Cos(angle) * span;
                var pz = z + Mathf.Sin(angle) * span;
                // Pieces nearer the centre may sit higher, up to half the radius at span 0 and not
                // at all at the rim, which builds a mound; for radius 0.35 that is at most 0.175
                // m.
                var pile = floor + Between(0f, (1f - span / radius) * radius * 0.5f);
                // About one piece in four is a flat 12 mm sheet in UnitSheet; the rest are brick
                // pieces 5 to 8.5 cm tall.
                var side = random.Next(4) == 0;
                var half = Between(0.05f, 0.12f);
                var halfWidth = Between(0.03f, 0.06f);
                var height = side ? 0.012f : Between(0.05f, 0.085f);
                // At is the piece's position turned by this layer's yaw about the centre; Clashes
                // compares it between layers.
                var piece = new RubblePiece {
                    Turn = turn, X = px, Z = pz,
                    HalfLength = half, HalfWidth = halfWidth,
                    Bottom = pile, Top = pile + height,
                    At = centre + rotation * (new Vector3(px, floor, pz) - centre)
                };
                // Each attempt grows the piece 7 mm at top and bottom and in both half extents, a
                // step larger than Clashes' 6 mm gap, to move matching faces out of range; after
                // 12 attempts the piece is kept as it is.
                for (var attempt = 0; attempt < 12 && placed.Exists(other => piece.Clashes(other)); attempt++) {
                    piece.Top += 0.007f;
                    piece.Bottom -= 0.007f;
                    piece.HalfLength += 0.007f;
                    piece.HalfWidth += 0.007f;
                }
                placed.Add(piece);
                // Faces are drawn at the unturned px and pz; the copy's yaw supplies the turn.
                Face(copy, "piece-" + number, side ? UnitSheet : Brick,
                    px - piece.HalfLength, piece.Bottom, pz - piece.HalfWidth,
                    px + piece.HalfLength, piece.Top, pz + piece.HalfWidth);
            }
            state.Copies.Add(copy);
        }
    }

    /// <summary>
    /// State c: opens the south unit and lines it as a room, with its end
    /// walls, elevator box and the walkway kerbs.
    /// </summary>
    static void SouthOpen(WorldStateDefinition state, CopyDefinition geometry) {
        // Removes the UnitFace objects inside a thin slab at x 0.20..0.50 over z 93.95..101.55.
        state.Rules.Add(Rule("south-faces", "UnitFace", "Storage warehouse",
            ObjectEffect.Remove, BoundsOf(
                0.20f, 3.2f, 93.95f, 0.50f, 6.3f, 101.55f)));
        // The hide rule and the replacement room share one lining box, x from EastFront to
        // EastWall and z from SouthEnd (94) to SouthUnitNorth (101.5), so both act on the same
        // stretch of Unit4.
        var lining = BoundsOf(EastFront, UpperFloor, SouthEnd, EastWall,
            UnitTop, SouthUnitNorth);
        state.Rules.Add(Rule("south-skin", "Unit4", "Storage warehouse",
            ObjectEffect.Hide, lining));
        var room = Rule("south-room", "Unit4", "Storage warehouse",
            ObjectEffect.ReplaceBlocks, lining);
        // A 20 cm slab around EastFront (0.25), from the floor to 6.02 and stopping 1 cm short of
        // each end.
        room.Openings.Add(BoundsOf(0.15f, UpperFloor, SouthEnd + 0.01f,
            0.35f, 6.02f, SouthUnitNorth - 0.01f));
        room.Bands.Add((0f, UnitSheet));
        room.CeilingMaterial = UnitSheet;
        room.FloorMaterial = FloorSheet;
        room.FrameMaterial = Metal;
        state.Rules.Add(room);
        Face(geometry, "south-ceiling", UnitSheet,
            0.256f, LoftCeiling, SouthEnd,
            3.238f, 6.006f, SouthUnitNorth);
        Face(geometry, "south-room-beam", Metal,
            0.18f, 5.85f, 94.25f,
            0.32f, 6.238f, 101.305f);
        // The end wall starts at x -2.128, well west of EastFront, so it spans more than the room
        // itself.
        Solid(geometry, "south-end-wall", UnitSheet,
            -2.128f, UpperFloor, 93.99f,
            3.245f, 6.246f, SouthWall);
        Solid(geometry, "south-room-north-wall", UnitSheet,
            EastFront, 3.244f, SouthRoomNorth,
            3.245f, 6.0f, 101.31f);
        Solid(geometry, "elevator-box", UnitSheet,
            EastFront, UpperFloor, 101.31f,
            0.706f, 6.246f, UnitSouth);
        // The kerbs stop at LadderSouth (99.89) and LadderNorth (101.03), leaving that stretch of
        // the walkway edge without a kerb.
        Solid(geometry, "walkway-kerb-south", Metal,
            KerbBack, 3.244f, SouthWall,
            KerbEdge, 3.35f, LadderSouth);
        Solid(geometry, "walkway-kerb-north", Metal,
            KerbBack, 3.244f, LadderNorth,
            KerbEdge, 3.35f, 103.79f);
    }

    /// <summary>
    /// State c's finished south room: its lights and switch, and its
    /// placement grid with the wall surfaces.
    /// </summary>
    private static void SouthRoom(WorldStateDefinition state, CopyDefinition geometry) {
        // Both south lamps link to SouthSwitch, which is placed near SouthRoomNorth facing -90°.
        foreach (var row in new[] { ("south-light-south", 96.00f), ("south-light-north", 99.40f) }) {
            var id = row.Item1;
            var z = row.Item2;
            state.Copies.Add(Lamp(id, SouthLampX, z, SouthSwitch));
        }
        state.Copies.Add(WallSwitch(SouthSwitch, 0.55f, 101.266f, -90f));
        var extension = new PropertyExtensionDefinition {
            Id = SouthExtensionId, PropertyCode = "storageunit", GridIndex = UpperGridIndex
        };
        // Ten columns by 19 rows minus the 6 by 5 corner x ≤ 5, y ≤ 4 gives 190 - 30 = 160 tiles,
        // moved to rows 20..38 by SouthShiftY, after the east room's rows on the same grid index.
        for (var x = 0; x <= 9; x++) {
            for (var y = 0; y <= 18; y++) {
                if (x <= 5 && y <= 4) {
                    continue;
                }
                extension.Tiles.Add(new(x, y + SouthShiftY));
            }
        }
        // The bounds reach west to FacesBack (-2.25), past the room's EastFront, and run from
        // SouthEnd to UnitSouth.
        extension.Bounds.Add(BoundsOf(
            FacesBack, 3.15f, SouthEnd, EastWall, LoftCeiling, UnitSouth));
        WallSurfaces.Add(extension, "south-room-east-wall", PropertySurfaceFace.East,
            3.24f, 94.35f, 101.25f,
            3.3f, WallTop);
        WallSurfaces.Add(extension, "south-room-south-wall", PropertySurfaceFace.South,
            SouthWall, -1.7f, 3.2f,
            3.3f, WallTop);
        WallSurfaces.Add(extension, "south-room-north-wall", PropertySurfaceFace.North,
            SouthRoomNorth, 0.3f, 3.2f,
            3.3f, WallTop);
        state.PropertyExtensions.Add(extension);
    }

    /// <summary>
    /// State b: opens the walkway between the loft and the east unit.
    /// </summary>
    static void WalkwayOpen(WorldStateDefinition state, CopyDefinition geometry, int level) {
        // Faces (7) through (10) are removed within one slab at x -2.3..-2.
        for (var tile = 7; tile <= 10; tile++) {
            state.Rules.Add(Rule("loft-face-" + tile, $"UnitFace ({tile})", "Storage warehouse",
                ObjectEffect.Remove, BoundsOf(-2.3f, 3.2f, 103.75f, -2f,
                    6.3f, 113.85f)));
        }
        // WalkwayOpen runs from level 4, so this beam appears at level 4 only and the site wall
        // below at levels 4 and 5; from level 6 neither is added.
        if (level < 5) {
            Face(geometry, "walkway-beam", Metal,
                -2.256f, 5.844f, 103.806f,
                UnitEast, 6.23f, UnitNorth);
        }
        if (level < 6) {
            SiteWall(geometry);
        }
        Solid(geometry, "walkway-north-end", UnitSheet,
            -2.21f, UpperFloor, 113.795f,
            0.41f, 6.246f, 113.798f);
        Face(geometry, "loft-south-end", UnitSheet, -2.21f, UpperFloor, 103.8045f,
            UnitEast, 6f, 103.8055f);
        Face(geometry, "east-south-end", UnitSheet, EastFront, UpperFloor, 103.8045f,
            0.41f, 6f, 103.8055f);
        EndCover(geometry, "loft-north-cover", -2.23f, UnitEast, 113.79f, -1f);
    }

    /// <summary>
    /// A thin lining cover across a wall end, offset inward from z.
    /// </summary>
    static void EndCover(CopyDefinition geometry, string id,
        float x1, float x2, float z, float inward) {
        // The cover is 1 mm thick and lies 5 to 6 mm from z on the side inward points to; z 113.79
        // with inward -1 gives 113.784..113.785. Min and Max order the pair so BoundsOf gets the
        // lower corner first for either sign.
        var gap = z + inward * 0.005f;
        var outer = z + inward * DoorGap;
        Face(geometry, id, UnitSheet, x1, UpperFloor, Mathf.Min(gap, outer),
            x2, LoftCeiling, Mathf.Max(gap, outer));
    }

    /// <summary>
    /// The temporary timber site wall across the walkway, with sole, head,
    /// noggin and studs.
    /// </summary>
    static void SiteWall(CopyDefinition geometry) {
        // The sheathing is a 4 cm solid at z 103.65..103.69; the trim and studs lie north of it to
        // about 103.79, and one collision Block covers that trim depth.
        Solid(geometry, "walkway-site-wall", Wood,
            -2f, UpperFloor, 103.65f,
            EastFront, 6f, 103.69f);
        Face(geometry, "walkway-site-wall-sole", Trim,
            -2f, UpperFloor, 103.69f,
            EastFront, 3.35f, 103.79f);
        Face(geometry, "walkway-site-wall-head", Trim,
            -2f, 5.9f, 103.69f,
            EastFront, 6f, 103.79f);
        Face(geometry, "walkway-site-wall-noggin", Trim,
            -2f, 4.45f, 103.696f,
            EastFront, 4.55f, 103.77f);
        for (var bar = 0; bar <= 4; bar++) {
            // Five studs spaced evenly by Lerp over bar / 4: x -1.95, -1.41, -0.87, -0.33 and
            // 0.21.
            var x = Mathf.Lerp(-1.95f, 0.21f, bar / 4f);
            Face(geometry, "walkway-site-wall-stud-" + bar, Trim,
                x - 0.025f, 3.35f, 103.69f,
                x + 0.025f, 5.9f, 103.79f);
        }
        Block(geometry, "walkway-site-wall-frame", -2f, UpperFloor,
            103.69f, EastFront, 6f, 103.796f);
    }

    /// <summary>
    /// State b's finished east room: lining, lights and switch, and its
    /// placement grid with the wall surfaces.
    /// </summary>
    static void EastRoom(WorldStateDefinition state, CopyDefinition geometry) {
        // The lining spans the whole east unit from UnitSouth to UnitNorth and serves both the
        // hide rule and the replacement room.
        var lining = BoundsOf(EastFront, UpperFloor, UnitSouth,
            EastWall, UnitTop, UnitNorth);
        for (var tile = 3; tile <= 6; tile++) {
            state.Rules.Add(Rule(
                "east-face-" + tile, $"UnitFace ({tile})", "Storage warehouse",
                ObjectEffect.Remove, BoundsOf(0.20f, 3.2f, 103.75f, 0.50f,
                    6.3f, 113.85f)));
        }
        state.Rules.Add(Rule("east-skin", "Unit5", "Storage warehouse",
            ObjectEffect.Hide, lining));
        var room = Rule("east-room", "Unit5", "Storage warehouse",
            ObjectEffect.ReplaceBlocks, lining);
        room.Openings.Add(BoundsOf(0.15f, UpperFloor, UnitSouth + 0.01f,
            0.35f, 6.02f, UnitNorth - 0.01f));
        room.Bands.Add((0f, UnitSheet));
        room.CeilingMaterial = UnitSheet;
        room.FloorMaterial = FloorSheet;
        room.FrameMaterial = Metal;
        state.Rules.Add(room);
        // Both covers run from EastFront to 0.42 and start 1 cm inside the unit's ends, then
        // EndCover offsets them further inward.
        EndCover(geometry, "east-south-cover", EastFront,
            0.42f, UnitSouth + 0.01f, 1f);
        EndCover(geometry, "east-north-cover", EastFront,
            0.42f, UnitNorth - 0.01f, -1f);
        foreach (var row in new[] {
            ("east-light-south", 106f), ("east-light-middle", 108.8f),
            ("east-light-north", 111.6f)
        }) {
            var id = row.Item1;
            var z = row.Item2;
            state.Copies.Add(Lamp(id, EastLampX, z, EastSwitch));
        }
        // The one switch for all three east lamps sits at x 0.55 facing 90°.
        state.Copies.Add(WallSwitch(EastSwitch, 0.55f, 103.844f, 90f));
        var extension = new PropertyExtensionDefinition {
            Id = EastExtensionId, PropertyCode = "storageunit", GridIndex = UpperGridIndex
        };
        // Eleven by 20 tiles, 220 in all, on rows 0..19; SouthRoom's tiles start at row 20 on the
        // same grid index.
        for (var x = 0; x <= 10; x++) {
            for (var y = 0; y <= 19; y++) {
                extension.Tiles.Add(new(x, y));
            }
        }
        extension.Bounds.Add(BoundsOf(
            FacesBack, 3.15f, 103.6f, EastWall, LoftCeiling, UnitNorth));
        WallSurfaces.Add(extension, "east-room-east-wall", PropertySurfaceFace.East,
            3.24f, 103.85f, 113.75f,
            3.3f, WallTop);
        WallSurfaces.Add(extension, "east-room-north-wall", PropertySurfaceFace.North,
            113.79f, -2.2f, 3.2f,
            3.3f, WallTop);
        WallSurfaces.Add(extension, "east-room-south-wall", PropertySurfaceFace.South,
            103.81f, 0.3f, 3.2f,
            3.3f, WallTop);
        state.PropertyExtensions.Add(extension);
    }

    /// <summary>
    /// From level 3: removes a logo and a stain decal on the hall face, adds the gallery beam, cap
    /// and corner post, the gallery rail, three loft lamps on one switch, and the loft's placement
    /// extension on grid 0.
    /// </summary>
    private static void Gallery(WorldStateDefinition state, CopyDefinition geometry, int level) {
        state.Rules.Add(Rule("hall-logo", "Logo (1)", "Storage warehouse",
            ObjectEffect.Remove, BoundsOf(-4.85f, 3.85f, 103.7f, -2.5f, 6.20f, 103.85f)));
        state.Rules.Add(Rule("hall-stain", "Quad", "Decals 0004 (1)",
            ObjectEffect.Remove, BoundsOf(-8.85f, 3.15f, 103.7f, -4.5f, UnitTop, 103.85f)));
        // The beam runs to the east room's front from level 5 and to the unit's east edge before,
        // stopping DoorGap (6 mm) short either way.
        var beamEast = (level >= 5 ? EastFront : UnitEast) - DoorGap;
        Face(geometry, "gallery-beam", Metal,
            -8.744f, 5.85f, 103.73f,
            beamEast, 6.238f, 103.87f);
        Face(geometry, "gallery-west-cap", Metal,
            LandingEast, UpperFloor, 103.725f,
            -8.73f, UnitTop, 103.875f);
        Face(geometry, "walkway-corner-post", Metal,
            -2.256f, 3.237f,
            RailEnd.z - 0.03f, CornerPostEast, 6.246f,
            103.796f);
        GalleryRail(state, geometry);
        foreach (var row in new[] {
            ("loft-light-south", 106f), ("loft-light-middle", 108.8f), ("loft-light-north", 111.6f)
        }) {
            var id = row.Item1;
            var z = row.Item2;
            state.Copies.Add(Lamp(id, -5.50f, z, LoftSwitch));
        }
        state.Copies.Add(WallSwitch(LoftSwitch, -8.706f, 104.50f, 180f));

        // Unlike the east and south extensions, this one uses GridIndex 0 with an explicit
        // GridOrigin of (3, 3.25, 113.55).
        var extension = new PropertyExtensionDefinition {
            Id = UpperGridExtensionId, PropertyCode = "storageunit",
            GridIndex = 0, GridOrigin = new Vector3(EastGridX, UpperFloor, GridZ)
        };
        // Thirteen by 20 tiles minus the 3 by 3 block at x 10..12, y 15..17 leaves 260 - 9 = 251
        // tiles, moved to x 11..23 by LoftShiftX.
        for (var x = 0; x <= 12; x++) {
            for (var y = 0; y <= 19; y++) {
                if (x >= 10 && y >= 15 && y <= 17) {
                    continue;
                }
                extension.Tiles.Add(new(x + LoftShiftX, y));
            }
        }
        extension.Bounds.Add(BoundsOf(
            UnitWest, 3.15f, 103.6f, FacesBack, LoftCeiling, UnitNorth));
        WallSurfaces.Add(extension, "loft-west-wall", PropertySurfaceFace.West,
            -8.74f, 106.35f, 113.75f,
            3.3f, WallTop);
        WallSurfaces.Add(extension, "loft-north-wall", PropertySurfaceFace.North,
            113.79f, -8.7f, -2.3f,
            3.3f, WallTop);
        state.PropertyExtensions.Add(extension);
    }

    /// <summary>
    /// Level 1 gets navigation only over the stair column west of the unit (x -10.9..-8.95), with
    /// probes near the stair foot, partway up the flight and on the landing. From level 2 the
    /// bounds and probes widen with each area opened.
    /// </summary>
    private static void Navigation(WorldStateDefinition state, int level) {
        if (level < 2) {
            state.NavigationBounds = BoundsOf(-10.9f, -0.5f, 95.4f,
                -8.95f,
                UnitTop, UnitNorth);
            state.NavigationAgents.AddRange(new[] { "Humanoid", "Ignore Costs", "Employee" });
            state.NavigationExistingFloor.Add(BoundsOf(
                -10.9f, -0.3f, 95.4f, -8.95f, 0.2f,
                UnitNorth));
            state.NavigationProbes.Add(new Vector3(-9.84f, 0f, 98.4f));
            state.NavigationProbes.Add(new Vector3(-9.84f, 0.91f, 100.5f));
            state.NavigationProbes.Add(new Vector3(-9.6f, 3.3f, 105.5f));
            return;
        }
        // The east limit grows with construction: FacesBack (-2.25) at levels 2 and 3, EastFront
        // (0.25) at level 4, EastWall (3.25) from level 5. From level 6 the south limit moves from
        // 95.4 to 93.95.
        var exitWall = level >= 5 ? EastWall : level >= 4
            ? EastFront : FacesBack;
        var openSouth = level >= 6 ? 93.95f : 95.4f;
        state.NavigationBounds = BoundsOf(
            -10.9f, -0.5f, openSouth, exitWall, UnitTop, UnitNorth);
        state.NavigationAgents.AddRange(new[] { "Humanoid", "Ignore Costs", "Employee" });
        // Two existing-floor boxes: the ground strip west of the unit, and the block from UnitWest
        // to the east limit up to y 3.
        state.NavigationExistingFloor.Add(BoundsOf(
            -10.9f, -0.3f, openSouth, UnitWest, 0.2f, UnitNorth));
        state.NavigationExistingFloor.Add(
            BoundsOf(UnitWest, -0.3f, openSouth, exitWall,
                3f, UnitNorth));
        // At level 2 two loft probes use other points than they do from level 3 on.
        var earlyWalkway = level == 2;
        state.NavigationProbes.Add(new Vector3(-9.84f, 0f, 98.4f));
        state.NavigationProbes.Add(new Vector3(-9.84f, 0.91f, 100.5f));
        state.NavigationProbes.Add(new Vector3(-9.6f, 3.3f, 105.5f));
        state.NavigationProbes.Add(new Vector3(-8.1f, UpperFloor, 105.45f));
        state.NavigationProbes.Add(earlyWalkway
            ? new Vector3(-4.9f, UpperFloor, 112.3f)
            : new Vector3(-3f, UpperFloor, 112.8f));
        state.NavigationProbes.Add(earlyWalkway
            ? new Vector3(-5.5f, UpperFloor, 110.4f)
            : new Vector3(-5.5f, UpperFloor, 109f));
        // The walkway probe sits at z 111 for level 4 and z 109 from level 5; an east-room probe
        // and, from level 6, three south-side probes follow.
        if (level == 4) {
            state.NavigationProbes.Add(new(-1f, UpperFloor, 111f));
        } else if (level >= 5) {
            state.NavigationProbes.Add(new(-0.9f, UpperFloor, 109f));
        }
        if (level >= 5) {
            state.NavigationProbes.Add(new(1.75f, UpperFloor, 109f));
        }
        if (level >= 6) {
            state.NavigationProbes.Add(new Vector3(-0.9f, UpperFloor, 102.6f));
            state.NavigationProbes.Add(new Vector3(-0.9f, UpperFloor, 95.0f));
            state.NavigationProbes.Add(new(1.75f, UpperFloor, 97.75f));
        }
    }

    /// <summary>
    /// Copied fence sections along the gallery edge, posts every 1.9 m, with
    /// one collision guard along the whole run.
    /// </summary>
    private static void GalleryRail(WorldStateDefinition state, CopyDefinition geometry) {
        var extent = RailEnd.x;
        // With RailEnd.x at -2.10, tiles = (int)(6.601 / 1.9) = 3 and the 0.9 m remainder exceeds
        // 0.05, so posts = 4. Sections start at -8.70, -6.80 and -4.90, and the last is pulled
        // back to extent - 1.90 = -4.00. A leftover of 5 cm or less adds no extra section.
        var tiles = (int)((extent - -8.70f + 0.001f) / 1.90f);
        var posts = (extent - -8.70f - tiles * 1.90f) > 0.05f ? tiles + 1 : tiles;
        for (var number = 0; number < posts; number++) {
            var last = number == posts - 1;
            // Odd sections (1 and 3 here) are raised RailLift and set RailLift back in z, so
            // neighbouring sections never share a plane.
            var paired = number % 2 == 1;
            var x = last ? extent - 1.90f : -8.70f + number * 1.90f;
            var post = Copy("gallery-rail-" + number, Fence,
                FencePost, new(x, UpperFloor + (paired ? RailLift : 0f),
                GalleryRailZ - (paired ? RailLift : 0f)), 90f);
            // Every section after the first leaves out its outdoorfence/Post child, and the last
            // also leaves out Post.001.
            if (number > 0) {
                post.Exclude.Add("outdoorfence/Post");
            }
            if (last) {
                post.Exclude.Add("outdoorfence/Post.001");
            }
            state.Copies.Add(post);
        }
        // One collision guard covers the whole run from -8.7 to RailEnd.x, up to 4.5, because the
        // copied sections are visual only.
        geometry.Boxes.Add(new BoxDefinition {
            Id = "gallery-guard", Kind = BoxKind.Collision,
            Box = BoundsOf(-8.7f, UpperFloor, 103.69f, extent, 4.5f, 103.796f)
        });
    }

    /// <summary>
    /// State c's ladder end: the fence bars there are removed, a shortened
    /// fence section closes the north side and brackets hold the partition.
    /// </summary>
    private static void LadderOpening(WorldStateDefinition state, CopyDefinition geometry) {
        // top is the short rail's x (-2.08) and span its z start (101.05), each RailLift past
        // FencePost.x and LadderNorth.
        var top = FencePost.x + RailLift;
        var span = LadderNorth + RailLift;
        // Removes the existing fence bars over z 99.96..101.72, stopping 7 cm short of
        // FencePost.z.
        state.Rules.Add(Rule("ladder-rail-bars", "OutdoorFence (1)", "Storage warehouse",
            ObjectEffect.Remove, BoundsOf(FencePost.x - 0.1f, 3.3f, 99.96f,
                FencePost.x + 0.1f, 5.35f, FencePost.z - 0.07f)));
        var rail = Copy("ladder-rail-north", Fence, FencePost,
            new(top, 3.27f, span), 0f);
        rail.Exclude.Add("outdoorfence/Post.001");
        state.Copies.Add(rail);
        // The guard is 14 cm thick and closes z from the short rail's start to FencePost.z.
        geometry.Boxes.Add(new BoxDefinition {
            Id = "ladder-rail-guard-north", Kind = BoxKind.Collision,
            Box = BoundsOf(FencePost.x - 0.07f, UpperFloor, span, FencePost.x + 0.07f,
                4.5f, FencePost.z)
        });
        foreach (var partition in new[] { 100.18f, 100.74f }) {
            foreach (var height in BracketHeights) {
                // Rounded so the ids carry no float noise: partition 100.18 and height 2.3 give
                // "10018-23".
                var id = Mathf.RoundToInt(partition * 100f) + "-" + Mathf.RoundToInt(height * 10f);
                Face(geometry, "ladder-bracket-" + id, Metal,
                    -2.47f, height - DoorGap, partition - 0.02f,
                    -1.766f, height + 0.056f, partition + 0.02f);
                Face(geometry, "ladder-bracket-plate-" + id, Metal,
                    -1.78f, height - PlankThickness,
                    partition - 0.07f,
                    UnitThreeFront, height + 0.09f, partition + 0.07f);
            }
        }
    }

    /// <summary>
    /// From level 2: cuts the door through the brick, hides the aluminium skin and relines the unit
    /// as a room, carves the trusses and rust decals, and builds the door frame, casings and a door
    /// copy that is not visual only.
    /// </summary>
    private static void Doorway(WorldStateDefinition state, CopyDefinition geometry, int level) {
        state.Rules.Add(Rule("door-brick", "Main", "Storage warehouse",
            ObjectEffect.CarveWall, DoorCut));
        state.Rules.Add(Rule("door-brick-inner", "Block", "Storage warehouse",
            ObjectEffect.CarveWall, DoorCut));
        var aluminium = BoundsOf(UnitWest, UpperFloor, UnitSouth, UnitEast, UnitTop, UnitNorth);
        state.Rules.Add(Rule("unit-skin", "Unit6", "Storage warehouse",
            ObjectEffect.Hide, aluminium));
        // Only at level 2, before the gallery opens, the hall side is closed by a lining face and
        // a band face.
        if (level < 3) {
            Face(geometry, "unit-face-hall", UnitSheet,
                UnitWest, UpperFloor, 103.802f, -2.056f,
                UnitTop, 103.808f);
            Face(geometry, "unit-face-hall-band", "alum sheet dark green",
                UnitWest, UpperFloor, 103.792f, UnitEast, 3.95f,
                103.796f);
        }
        // Trusses are carved to the unit's east edge, or to EastWall from level 5; from level 6 an
        // opening matching the south room's x and z span is added to the carve.
        var trussEast = level >= 5 ? EastWall : UnitEast;
        var trusses = Rule("unit-trusses", "Truss", "Storage warehouse",
            ObjectEffect.CarveWall, BoundsOf(-8.755f, 3.245f,
                103.795f, trussEast + 0.005f,
                6.24f, 113.805f));
        if (level >= 6) {
            trusses.Openings.Add(BoundsOf(0.26f, 3.245f, 94.01f,
                3.255f, 6.24f, 101.49f));
        }
        state.Rules.Add(trusses);
        var room = Rule("unit-room", "Unit6", "Storage warehouse",
            ObjectEffect.ReplaceBlocks, aluminium);
        room.Openings.Add(DoorCut);
        // The room gains openings as areas join: the door at every level, the south face along z
        // 103.8 from level 3, and the walkway side at x -2.15..-1.95 from level 4.
        if (level >= 3) {
            room.Openings.Add(BoundsOf(-8.74f, UpperFloor, 103.7f,
                FacesBack, 6.02f, 103.9f));
        }
        if (level >= 4) {
            room.Openings.Add(BoundsOf(-2.15f, UpperFloor, 103.81f,
                -1.95f, 6.02f, 113.79f));
        }
        room.Bands.Add((0f, UnitSheet));
        room.CeilingMaterial = UnitSheet;
        room.FloorMaterial = FloorSheet;
        room.FrameMaterial = Metal;
        state.Rules.Add(room);
        state.Rules.Add(Rule("door-grate", "Grate (2)", "Storage warehouse",
            ObjectEffect.Remove, BoundsOf(-9.05f, 3.6f, 104.8f, -8.90f,
                5.7f, 106.15f)));

        // The walkway-side face stands only until level 4, when the room rule gains the matching
        // opening.
        if (level < 4) {
            Solid(geometry, "unit-face-walkway", UnitSheet,
                -2.256f, UpperFloor, 103.812f,
                -2.252f, 6f, UnitNorth);
        }
        // From level 5 the loft ceiling extends to 3.244 over the walkway and east room; before
        // that it ends at -2.062.
        var ceilingEast = level >= 5 ? 3.244f : -2.062f;
        Face(geometry, "loft-ceiling", UnitSheet,
            UnitWest, LoftCeiling, 103.81f,
            ceilingEast, 6.006f, 113.79f);
        state.Rules.Add(Rule("rust-east", "Quad", "Big rust 2",
            ObjectEffect.CarveWall, BoundsOf(-3.8f, 3.15f, 107.4f,
                -3.7f, 3.8f, 114.3f)));
        state.Rules.Add(Rule("rust-west", "Quad", "Big rust 1",
            ObjectEffect.CarveWall, BoundsOf(-8.8f, 3.15f, 107.9f,
                -8.7f, 3.5f, 114.1f)));

        Solid(geometry, "door-jamb-south", Metal,
            -9.26f, 3.304f, 104.83f,
            -8.735f, DoorHead, DoorSouth);
        Solid(geometry, "door-jamb-north", Metal,
            -9.26f, 3.304f, DoorNorth, -8.735f,
            DoorHead, 106.12f);
        Face(geometry, "door-head", Metal,
            -9.266f, 5.644f, 104.824f,
            -8.729f, 5.67f, 106.126f);
        Face(geometry, "door-sill", Metal,
            -9.266f, 3.29f, WindowSouth,
            -8.729f, 3.313f, WindowNorth);
        Solid(geometry, "door-transom", Metal,
            -9.254f, 5.41f, 104.933f,
            -8.741f, 5.644f, 106.017f);

        // Each casing set has a south, north and head strip; the inside set lies at x
        // -8.738..-8.718 and the outside one at -9.28..-9.26.
        foreach (var jamb in new[] {
            ("inside", -8.738f, -8.718f),
            ("outside", -9.28f, -9.26f)
        }) {
            var side = jamb.Item1;
            var face = jamb.Item2;
            var frame = jamb.Item3;
            Face(geometry, "door-casing-" + side + "-south", Metal,
                face, DoorSill, 104.77f,
                frame, 5.71f, 104.83f);
            Face(geometry, "door-casing-" + side + "-north", Metal,
                face, DoorSill, 106.12f,
                frame, 5.71f, 106.18f);
            Face(geometry, "door-casing-" + side + "-head", Metal,
                face, DoorHead, 104.83f,
                frame, 5.71f, 106.12f);
        }
        // The leaf target sits at DoorSill and z 106.005, just inside DoorNorth (106.011), with
        // yaw 90.
        var leaf = new Vector3(-9.005f, DoorSill, 106.005f);
        var door = Copy(
            "loft-door", DoorRoot, DoorHinge, leaf, 90f);
        // Unlike Copy's defaults, the door is not visual only and has IndependentMesh off, the
        // same settings WallSwitch gives switches.
        door.VisualOnly = false;
        door.IndependentMesh = false;
        state.Copies.Add(door);
    }

    /// <summary>A rule over scene objects of the given name and parent.</summary>
    static ObjectRule Rule(string id, string name, string parent,
        ObjectEffect effect, Bounds area) {
        // Every rule applies to both world sides; name and parent pick the scene objects and area
        // limits where the effect applies.
        return new ObjectRule { Id = id, Name = name, Parent = parent,
            Side = WorldSide.Both, Effect = effect, Area = area };
    }

    static readonly Vector3 JerryCanFlat = new(0f, 0f, 90f);

    /// <summary>Collision-only box.</summary>
    static void Block(CopyDefinition copy, string id, float x1, float y1, float z1,
        float x2, float y2, float z2) {
        copy.Boxes.Add(new BoxDefinition {
            Id = id, Kind = BoxKind.Collision, Box = BoundsOf(x1, y1, z1, x2, y2, z2)
        });
    }

    /// <summary>
    /// Runs at every level: the copied stair, its rail, soffit and underside blocks, then the
    /// landing deck, riser, first tread, stringer feet, posts and two landing railings.
    /// </summary>
    private static void StairAndLanding(WorldStateDefinition state, CopyDefinition geometry) {
        // The stair's target (-9.84, 3.29, 104.95) shares its height and z with the point Nosing
        // measures from, so the rails and underside follow the copied stair's slope.
        var upper = new Vector3(-9.8400f, 3.29f, 104.95f);
        state.Copies.Add(Copy("west-stair", Stair, StairTop, upper,
            StairYaw, StairScale));
        StairRail(state, geometry);
        StairUnderside(state);

        Solid(geometry, "landing", Metal,
            LandingWest, 3.194f, LandingSouth,
            -8.95f, LandingDeck, LandingNorth);
        // The riser runs from 3.0479999 - 0.01, about 3.038, up to LandingBottom (3.2).
        var stairRiser = 3.0479999f;
        Solid(geometry, "landing-riser", Metal,
            -10.49f, stairRiser - 0.01f, 104.77f,
            -9.19f, LandingBottom, LandingSouth);
        Solid(geometry, "stair-first-tread", Metal,
            -10.493f, 0.125f, 99.585f,
            -9.187f, 0.2f, 99.935f);
        Solid(geometry, "stair-stringer-foot-west", Metal,
            -10.595f, -0.02f, 99.519f, -10.485f, 0.233f, 99.65f);
        Solid(geometry, "stair-stringer-foot-east", Metal,
            -9.195f, -0.02f, 99.519f, -9.085f, 0.233f, 99.65f);
        Post(geometry, "landing-post-sw", -10.71f, 104.84f, 0f, LandingBottom);
        Post(geometry, "landing-post-se", -9.07f, 104.84f, 0f, LandingBottom);
        // The north railing skips post 0: it would fall at about (-10.61, 106.27), next to the
        // west railing's last post at (-10.62, 106.27).
        Railing(geometry, "landing-west", alongX: false, cross: LandingRail,
            start: 104.81f, end: 106.295f, firstPost: true, railEnd: 0.012f);
        Railing(geometry, "landing-north", alongX: true, cross: 106.27f,
            start: -10.635f, end: LandingEast, firstPost: false, railEnd: 0.005f);
    }

    /// <summary>
    /// The stair's west handrail: three posts, a top and a middle rail tilted
    /// to the stair's pitch, the top one with a collision guard, and a sheet
    /// soffit under the flight.
    /// </summary>
    private static void StairRail(WorldStateDefinition state, CopyDefinition geometry) {
        // Height of the stair line at z: 3.29 at z 104.95, falling 3.05 m over 5.43 m; at z 99.52
        // it gives 3.29 - 3.05 = 0.24.
        float Nosing(float z) {
            return 3.29f - (104.95f - z) * StairRise / StairRun;
        }
        // Three posts 1.8 m apart, each from 0.3 m below to 1.05 m above the stair line; ids round
        // z × 10, so 99.57 gives "stair-rail-post-996".
        foreach (var z in new[] { 99.57f, 101.37f, 103.17f }) {
            Face(geometry, "stair-rail-post-" + Mathf.RoundToInt(z * 10f), Metal,
                -10.645f, Nosing(z) - 0.3f, z - 0.025f,
                -10.595f, Nosing(z) + 1.05f, z + 0.025f);
        }
        // pitch is about 29.3° and length about 6.23 m, the flight's slope and its length along
        // that slope.
        var pitch = Mathf.Atan2(StairRise, StairRun) * Mathf.Rad2Deg;
        var length = Mathf.Sqrt(StairRise * StairRise + StairRun * StairRun);
        foreach (var bar in new[] { ("top", 1.03f), ("middle", 0.52f) }) {
            var name = bar.Item1;
            var height = bar.Item2;
            // Each rail is its own copy placed at its foot at z 99.52 and tilted by -pitch about
            // x, so one straight box follows the stair; the top rail is 1.03 m above the stair
            // line and the middle one 0.52 m.
            var rail = new CopyDefinition {
                Id = "stair-rail-" + name, Template = Anchor, Frame = Anchor,
                OwnMesh = false, Obstacle = false,
                At = new LocalPoint(new Vector3(LandingRail, Nosing(99.52f) + height, 99.52f)),
                Tilt = new Vector3(-pitch, 0f, 0f)
            };
            // Drawn from AnchorPoint along +z for the full slope length, 3 cm square in section.
            Face(rail, "bar", Metal,
                AnchorPoint.x - 0.015f, AnchorPoint.y - 0.015f, AnchorPoint.z,
                AnchorPoint.x + 0.015f, AnchorPoint.y + 0.015f, AnchorPoint.z + length);
            // Only the top rail gets a collision guard, 10 cm wide, from 0.5 m below to 1.07 m
            // above the bar's centre.
            if (name == "top") {
                rail.Boxes.Add(new BoxDefinition {
                    Id = "guard", Kind = BoxKind.Collision,
                    Box = BoundsOf(AnchorPoint.x - 0.05f, AnchorPoint.y - 0.5f, AnchorPoint.z,
                        AnchorPoint.x + 0.05f, AnchorPoint.y + 1.07f, AnchorPoint.z + length)
                });
            }
            state.Copies.Add(rail);
        }
        // The soffit takes the same tilt and starts 0.27 m below the stair line; its sheet is 1.5
        // m wide and 3 cm thick.
        var soffit = new CopyDefinition {
            Id = "stair-soffit", Template = Anchor, Frame = Anchor,
            OwnMesh = false, Obstacle = false,
            At = new LocalPoint(new Vector3(-9.82f, Nosing(99.52f) - 0.27f, 99.52f)),
            Tilt = new Vector3(-pitch, 0f, 0f)
        };
        Face(soffit, "sheet", Metal,
            AnchorPoint.x - 0.75f, AnchorPoint.y - 0.03f, AnchorPoint.z,
            AnchorPoint.x + 0.75f, AnchorPoint.y, AnchorPoint.z + length);
        state.Copies.Add(soffit);
    }

    /// <summary>
    /// Eight navigation obstacle blocks filling the space under the stair
    /// flight, each stopping below the stair's slope.
    /// </summary>
    private static void StairUnderside(WorldStateDefinition state) {
        float Nosing(float z) {
            return 3.29f - (104.95f - z) * StairRise / StairRun;
        }
        // Eight slices of (104.80 - 100.1) / 8 = 0.5875 m each, from z 100.1 to LandingSouth.
        var step = (LandingSouth - 100.1f) / 8f;
        for (var number = 0; number < 8; number++) {
            var southTread = 100.1f + number * step;
            var northTread = southTread + step;
            // Each slice is a separate copy with Obstacle set, unlike the other Anchor copies.
            var copy = new CopyDefinition {
                Id = "stair-underside-" + number, Template = Anchor,
                Frame = Anchor, OwnMesh = false, Obstacle = true,
                At = new LocalPoint(AnchorPoint)
            };
            // The top uses the stair line at the slice's south end, its lowest point, minus 0.35,
            // so the block stays under the slope across the slice; slice 0 tops out at 3.29 - 4.85
            // × 0.5617 - 0.35 ≈ 0.216.
            Block(copy, "block",
                -10.55f, -0.15f, southTread, -9.13f,
                Nosing(southTread) - 0.35f, northTread);
            state.Copies.Add(copy);
        }
    }

    /// <summary>
    /// Builds a landing railing along x or z at the cross coordinate: evenly spaced posts, top and
    /// middle rails 4 cm square, and one collision guard over the whole run from LandingFloor to
    /// GuardTop.
    /// </summary>
    static void Railing(CopyDefinition geometry, string id, bool alongX,
        float cross, float start, float end, bool firstPost = true,
        float railEnd = 0.005f) {
        // One post per 1.2 m at most
        var spans = System.Math.Max(2, (int)System.Math.Ceiling((end - start) / 1.2f) + 1);
        // The west railing's 1.485 m run gives Ceiling(1.24) + 1 = 3 posts; the north railing's
        // 1.625 m run also gives 3, and with firstPost false only posts 1 and 2 are drawn.
        for (var segment = firstPost ? 0 : 1; segment < spans; segment++) {
            // Posts are inset 2.5 cm from each end so their 5 cm section stays within start..end.
            var along = Mathf.Lerp(start + 0.025f, end - 0.025f, segment / (float)(spans - 1));
            if (alongX) {
                Face(geometry, id + "-post-" + segment, Metal,
                    along - 0.025f, 3.28f, cross - 0.025f,
                    along + 0.025f, 3.28f + 1.065f, cross + 0.025f);
            } else {
                Face(geometry, id + "-post-" + segment, Metal,
                    cross - 0.025f, 3.28f, along - 0.025f,
                    cross + 0.025f, 3.28f + 1.065f, along + 0.025f);
            }
        }
        // Railings along x sit DoorGap (6 mm) higher, so at a corner their rails never share a
        // height with the rails along z.
        var lift = alongX ? DoorGap : 0f;
        foreach (var bar in new[] { ("top", 4.31f + lift), ("middle", 3.8f + lift) }) {
            var heightName = bar.Item1;
            var height = bar.Item2;
            if (alongX) {
                Face(geometry, id + "-rail-" + heightName, Metal,
                    start + railEnd, height, cross - RailLift,
                    end - railEnd, height + PlankThickness, cross + RailLift);
            } else {
                Face(geometry, id + "-rail-" + heightName, Metal,
                    cross - RailLift, height, start + railEnd,
                    cross + RailLift, height + PlankThickness, end - railEnd);
            }
        }
        geometry.Boxes.Add(new BoxDefinition {
            Id = id + "-guard", Kind = BoxKind.Collision,
            Box = alongX
                ? BoundsOf(start, LandingFloor, cross - 0.05f, end, GuardTop, cross + 0.05f)
                : BoundsOf(cross - 0.05f, LandingFloor, start, cross + 0.05f, GuardTop, end)
        });
    }

    /// <summary>
    /// The template's sourcePivot, taken relative to FramePivot, is scaled, tilted and yawed, then
    /// subtracted from targetPivot so that pivot lands on the target. For the cinderblock pivot
    /// with yaw 0 and scale 1, the offset is (-34.24, -3.83, -78.08), and a target of (-12.95, 0,
    /// 102.85) gives At (21.29, 3.83, 180.93). Copies default to visual only, with an independent
    /// mesh and no obstacle.
    /// </summary>
    static CopyDefinition Copy(string id, string template, Vector3 sourcePivot, Vector3 targetPivot,
        float yaw = 0f, float scale = 1f, Vector3 tilt = default) {
        return new CopyDefinition {
            Id = id, Template = template, Frame = Frame, Scale = scale, Tilt = tilt,
            At = new LocalPoint(targetPivot
                - Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(tilt)
                    * (scale * (sourcePivot - FramePivot)),
                yaw),
            IndependentMesh = true, VisualOnly = true, Obstacle = false
        };
    }

    static CopyDefinition WallSwitch(string id, float x, float z, float yaw) {
        // Every switch is mounted at height 4.45 and, like the door, is not visual only and has
        // IndependentMesh off.
        var indicator = Copy(id, RoomSwitch, SwitchPivot, new(x, 4.45f, z), yaw);
        indicator.VisualOnly = false;
        indicator.IndependentMesh = false;
        return indicator;
    }

    static void Post(CopyDefinition copy, string id, float x, float z, float bottom, float top) {
        Solid(copy, id, Metal, x - 0.06f, bottom, z - 0.06f, x + 0.06f, top, z + 0.06f);
    }

    /// <summary>Solid box with a matching collision volume.</summary>
    static void Solid(CopyDefinition copy, string id, string material,
        float x1, float y1, float z1, float x2, float y2, float z2) {
        Face(copy, id, material, x1, y1, z1, x2, y2, z2);
        copy.Boxes.Add(new BoxDefinition {
            Id = id + "-collision", Kind = BoxKind.Collision,
            Box = BoundsOf(x1, y1, z1, x2, y2, z2)
        });
    }

    /// <summary>Visible box, tiled once per metre.</summary>
    static void Face(CopyDefinition copy, string id, string material,
        float x1, float y1, float z1, float x2, float y2, float z2) {
        copy.Boxes.Add(new BoxDefinition {
            Id = id, Kind = BoxKind.Visual, Material = material,
            TileMetres = 1f, Box = BoundsOf(x1, y1, z1, x2, y2, z2)
        });
    }

    /// <summary>
    /// Callers pass the lower corner first; EndCover sorts its z values with Min and Max before
    /// calling.
    /// </summary>
    static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2) {
        var bounds = new Bounds();
        bounds.SetMinMax(new(x1, y1, z1), new(x2, y2, z2));
        return bounds;
    }

    /// <summary>One placed debris piece, checked against the pile's other
    /// pieces so faces don't overlap.</summary>
    sealed class RubblePiece {
        /// <summary>
        /// Turn is the layer index; X, Z and the half sizes are in the layer's unturned frame,
        /// while At is the turned position.
        /// </summary>
        public int Turn;
        public Vector3 At;
        public float X, Z;
        public float HalfLength, HalfWidth;
        public float Bottom, Top;

        /// <summary>
        /// Reports a clash when two pieces are close enough to touch and share a top or bottom
        /// within 6 mm, or, within one layer, overlap in height with a side face in line.
        /// </summary>
        public bool Clashes(RubblePiece other) {
            const float Gap = 0.006f;
            // Within one layer the unturned X and Z are comparable; across layers only the turned
            // At positions share a frame.
            var around = Turn == other.Turn ? new Vector3(X, 0f, Z) : At;
            var near = Turn == other.Turn ? new Vector3(other.X, 0f, other.Z) : other.At;
            // A quick test first: if the centres are further apart than the two footprint
            // half-diagonals added together, the pieces cannot touch.
            var reach = new Vector2(HalfLength, HalfWidth).magnitude
                + new Vector2(other.HalfLength, other.HalfWidth).magnitude;
            if (new Vector2(around.x - near.x, around.z - near.z).magnitude > reach) {
                return false;
            }
            // Tops or bottoms within 6 mm clash for any pair of layers, even without full
            // footprint overlap.
            if (Mathf.Abs(Top - other.Top) < Gap || Mathf.Abs(Bottom - other.Bottom) < Gap) {
                return true;
            }
            // footprint overlap with aligned faces between its heights
            if (Turn != other.Turn || Bottom >= other.Top || other.Bottom >= Top) {
                return false;
            }
            // Same layer and overlapping in height: a clash needs overlap along z with an x end
            // face in line, or overlap along x with a z end face in line.
            var alongX = X - HalfLength < other.X + other.HalfLength
                && other.X - other.HalfLength < X + HalfLength;
            var alongZ = Z - HalfWidth < other.Z + other.HalfWidth
                && other.Z - other.HalfWidth < Z + HalfWidth;
            if (alongZ && (Mathf.Abs(X - HalfLength - (other.X - other.HalfLength)) < Gap
                || Mathf.Abs(X + HalfLength - (other.X + other.HalfLength)) < Gap)) {
                return true;
            }
            return alongX && (Mathf.Abs(Z - HalfWidth - (other.Z - other.HalfWidth)) < Gap
                || Mathf.Abs(Z + HalfWidth - (other.Z + other.HalfWidth)) < Gap);
        }
    }
}
