/*
 * Builds the construction-yard scenery for one Bungalow build level by appending prop copies, box
 * carriers and terrain rules to a WorldStateDefinition. Add is the entry point: it removes the
 * stair tree and lays the crew path from level 1, then builds either the working site or the
 * cleared yard and garden. Every prop is a Copy of an existing world object, moved into the
 * Bungalow frame, while blocking volumes and small surfaces are boxes held on Turned carriers.
 * WestKit, InsideKit and CarportKit reuse the same table, pallet, bucket and offcut builders under
 * their own prefixes, and the (At, Stand) tuples give callers work stations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapExpansions;
using UnityEngine;

namespace Based.Content.Bungalow;

/// <summary>
/// The yard the half-built Bungalow clutters on its way up. The scenery is <c>@</c>-symbol copies
/// of existing world props, placed in the Bungalow's frame and turned with its 90° yaw. Copies are
/// visual only; what a stage needs to block, it adds as its own boxes.
/// </summary>
internal static class BungalowSiteProps
{
    /// <summary>
    /// The frame that every copy and carrier names; Anchor is a path under it and serves as the
    /// template for every box carrier, in Add and in Turned.
    /// </summary>
    private const string Property = "@Properties/Bungalow";
    /// <summary>The bungalow's own pivot point.</summary>
    private const string Anchor = Property + "/bungalow/PorchBeam";

    /// <summary>The frame's own turn; every copy is placed with it.</summary>
    private const float PropertyYaw = 90f;

    /// <summary>The gravel pad's paint layer.</summary>
    internal const string ForecourtLayer = "Terrain_Gravel";

    /// <summary>
    /// Source objects for the pallet and plank copies; their world positions are PalletPivot and
    /// PlankPivot below, which Copy uses to shift each copy onto its target.
    /// </summary>
    private const string Pallet = "Map/Hyland Point/Region_Northtown/North Waterfront/Pallet Prop (2)";
    private const string Plank = "Map/Hyland Point/Region_Westville/Tattoo Parlour New" +
        "/Interior/GameObject/SM_Prop_Plank_01";
    private const float PalletDeck = 0.2f;
    private const float PlankThickness = 0.04f;

    /// <summary>
    /// Path prefixes, each joined with a child name where a copy is made, as in BuildSite +
    /// "CS_sign_02".
    /// </summary>
    private const string ManorSite = "@Properties/Manor/Construction/";
    private const string BuildSite = "Map/Hyland Point/Region_Westville/Construction Site/";
    private const float ConeCentre = 0.23f;
    private const string FoldingTable = "Map/SpecialCustomerCamps/BikerCamp/Container" +
        "/Props/Table_Foldout/Table_Foldout_LOD0";
    private const float TableScale = 0.9f;
    /// <summary>The encampment's means: drums, jerry cans and crates, all ordinary world props.</summary>
    private const string Camp = "Map/Hyland Point/Region_Westville/Encampment/";
    /// <summary>
    /// Kit lowers its bucket target by this amount in y before copying it.
    /// </summary>
    private const float BucketUprightDrop = 0.2f;
    private const string Timber = "wood brown";
    private const string Boards = "wood planks medium brown mat";
    /// <summary>The shell's floor cover.</summary>
    private const float UpperBoards = -0.645f;
    private const float WestTableYaw = 8f;
    private const float WestStockYaw = 12f;
    /// <summary>The sunroom floor.</summary>
    private const float SunroomFloor = -3.7f;
    private const float InsideTableYaw = 70f;
    private const float InsideStockYaw = -8f;
    /// <summary>The crew's path, from the car to the measure.</summary>
    private const float PathFromX = -161.75f;
    private const float PathToX = -159.05f;
    /// <summary>The path's centreline.</summary>
    private const float PathCentreZ = 112.1f;
    private const string BedShrub = "Map/Hyland Point/Bushes/Shrub with base (8)";
    private const string LooseShrub = "Map/Hyland Point/Bushes/Shrub (45)";
    private const string Mailbox = "Map/Hyland Point/Region_Westville/Sherman House/Mailbox4";

    /// <summary>
    /// The frame origin. Copy and Turned subtract it from every source pivot or carrier centre, so
    /// all placement arithmetic is measured from this point.
    /// </summary>
    private static readonly Vector3 PropertyPivot = new Vector3(-170f, -4f, 115.5f);
    /// <summary>
    /// Each *Pivot is a source prop's own world position. Copy needs it to work out where the
    /// template goes so that the copy appears at its target.
    /// </summary>
    private static readonly Vector3 PalletPivot = new Vector3(-57.9526f, -0.348f, 143.1308f);
    private static readonly Vector3 PlankPivot = new Vector3(-131.62f, -3f, 69.53f);
    private static readonly Vector3 BarrelsPivot = new Vector3(171.41f, 10.15f, -42.39f);
    private static readonly Vector3 GeneratorPivot = new Vector3(-127.05f, -4f, 94.47f);
    private static readonly Vector3 SignPivot = new Vector3(-135.09f, -4.26f, 93.17f);
    private static readonly Vector3 ConePivot = new Vector3(-132.98f, -3.77f, 99.88f);
    private static readonly Vector3 FoldingTablePivot = new Vector3(-142.02f, -3.9f, 50.01f);
    private static readonly Vector3 FireDrumPivot = new Vector3(-96.49f, -4.06f, 59.52f);
    private static readonly Vector3 TrashCanPivot = new Vector3(-94.74f, -4.03f, 59.14f);
    private static readonly Vector3 TrashDrumPivot = new Vector3(-91.39f, -3.89f, 62.26f);
    private static readonly Vector3 CratePivot = new Vector3(-91.51f, -4f, 57.01f);
    private static readonly Vector3 JerryCanPivot = new Vector3(-95.21f, -4.05f, 58.92f);
    private static readonly Vector3 BucketPivot = new Vector3(-95.43f, -3.28f, 58.37f);
    private static readonly Vector3 CinderblockPivot = new Vector3(-96.74f, -4.08f, 59.92f);
    /// <summary>
    /// The *At points are copy targets, given in world coordinates like the pivots.
    /// </summary>
    private static readonly Vector3 TableAt = new Vector3(-161.4f, -3.96f, 116.35f);
    private static readonly Vector3 StockAt = new Vector3(-162.75f, -3.95f, 122.75f);
    private static readonly Vector3 FireDrumAt = new Vector3(-159.4f, -4f, 118.6f);
    /// <summary>
    /// Sits 0.85 above the fire drum's base, so y is −4 + 0.85 = −3.15.
    /// </summary>
    internal static readonly Vector3 FireSpot = FireDrumAt + new Vector3(0f, 0.85f, 0f);
    /// <summary>
    /// Each (At, Stand) pair is a work station handed to callers. At's y is near ground level and
    /// Stand's is higher. Foreman, Carpenter and Helper choose among these pairs.
    /// </summary>
    internal static readonly (Vector3 At, Vector3 Stand) TableFront = (new Vector3(-159.6f, -4f, 116.35f), new Vector3(-160.5f, -3.25f, 116.35f));
    internal static readonly (Vector3 At, Vector3 Stand) TableSide = (new Vector3(-162.95f, -3.93f, 116.35f), new Vector3(-162.3f, -3.25f, 116.35f));
    /// <summary>The Small Tree over the stair, removed once the build starts.</summary>
    internal static readonly Vector2 StairTree = new Vector2(-161.36f, 112.48f);
    internal static readonly (Vector3 At, Vector3 Stand) StairTreeCut = (new Vector3(-161.36f, -3.94f, 113.15f), new Vector3(-161.36f, -3.05f, 112.55f));
    private static readonly Vector3 WestTableAt = new Vector3(-184.75f, -4f, 117.4f);
    private static readonly Vector3 WestStockAt = new Vector3(-184.3f, -3.94f, 108.9f);
    internal static readonly (Vector3 At, Vector3 Stand) WestTableFront = (new Vector3(-184.4f, -4f, 116.05f), new Vector3(-184.6f, -3.25f, 116.9f));
    internal static readonly (Vector3 At, Vector3 Stand) WestTableSide = (new Vector3(-185.6f, -4f, 116.2f), new Vector3(-185.5f, -3.25f, 117f));
    internal static readonly (Vector3 At, Vector3 Stand) WestStockFront = (new Vector3(-184.3f, -3.99f, 110.6f), new Vector3(-184.3f, -3.3f, 109.75f));
    internal static readonly (Vector3 At, Vector3 Stand) WestStockSide = (new Vector3(-185.7f, -4.04f, 109.2f), new Vector3(-185f, -3.3f, 109.05f));
    private static readonly Vector3 InsideTableAt = new Vector3(-180.8f, -3.7f, 118.6f);
    private static readonly Vector3 InsideStockAt = new Vector3(-178.6f, -3.7f, 114.3f);
    internal static readonly (Vector3 At, Vector3 Stand) InsideTableFront = (new Vector3(-179.6f, -3.7f, 118.9f), new Vector3(-180.2f, -2.95f, 118.9f));
    internal static readonly (Vector3 At, Vector3 Stand) InsideTableSide = (new Vector3(-181f, -3.7f, 116.75f), new Vector3(-180.7f, -2.95f, 117.4f));
    internal static readonly (Vector3 At, Vector3 Stand) InsideStockFront = (new Vector3(-178.6f, -3.7f, 115.95f), new Vector3(-178.6f, -3f, 115.1f));
    internal static readonly (Vector3 At, Vector3 Stand) InsideStockSide = (new Vector3(-180.1f, -3.7f, 114.3f), new Vector3(-179.4f, -3f, 114.3f));
    internal static readonly (Vector3 At, Vector3 Stand) CarportWatch = (new Vector3(-160.5f, -3.92f, 108.8f), new Vector3(-165.9f, -2.8f, 104.4f));
    internal static readonly (Vector3 At, Vector3 Stand) CarportMeasure = (new Vector3(-161.2f, -3.92f, 110f), new Vector3(-163.5f, -3f, 109.5f));
    internal static readonly (Vector3 At, Vector3 Stand) CarportMeasureSide = (new Vector3(-160.9f, -3.92f, 107.6f), new Vector3(-163.2f, -3f, 107f));
    internal static readonly (Vector3 At, Vector3 Stand) CarportWatchSide = (new Vector3(-159.6f, -3.92f, 106.6f), new Vector3(-161.5f, -3f, 104.45f));
    internal static readonly (Vector3 At, Vector3 Stand) StockFront = (new Vector3(-161.4f, -3.97f, 122.75f), new Vector3(-162.1f, -3.2f, 122.75f));
    internal static readonly (Vector3 At, Vector3 Stand) StockSide = (new Vector3(-162.75f, -3.9f, 121.55f), new Vector3(-162.75f, -3.15f, 122.3f));
    private static readonly (Vector3 At, Vector3 Stand) SurveyRoof = (new Vector3(-162.3f, -3.98f, 116.2f), new Vector3(-163.75f, -1f, 116.2f));
    private static readonly (Vector3 At, Vector3 Stand) SurveyPorch = (new Vector3(-162.3f, -3.95f, 114f), new Vector3(-164.3f, -1.2f, 113.6f));
    private static readonly (Vector3 At, Vector3 Stand) PorchPost = (new Vector3(-166.7f, -3.85f, 113.35f), new Vector3(-167.2f, -2.9f, 112.85f));
    private static readonly (Vector3 At, Vector3 Stand) EastWallCheck = (new Vector3(-163f, -3.92f, 119f), new Vector3(-163.75f, -2.95f, 119f));
    private static readonly Vector3 BedShrubPivot = new Vector3(-50.94f, -3.9f, 135.19f);
    private static readonly Vector3 LooseShrubPivot = new Vector3(-144.85f, -4.01f, 128.69f);
    private static readonly Vector3 MailboxPivot = new Vector3(-128.1f, -4.01f, 127.87f);
    private static readonly Vector3 CarportTableAt = new Vector3(-167f, -3.97f, 106.6f);
    private static readonly Vector3 CarportStockAt = new Vector3(-163.6f, -3.95f, 106.7f);
    internal static readonly (Vector3 At, Vector3 Stand) CarportTableFront = (new Vector3(-167f, -3.98f, 107.45f), new Vector3(-167f, -3.2f, 106.75f));
    internal static readonly (Vector3 At, Vector3 Stand) CarportTableSide = (new Vector3(-165.4f, -3.97f, 106.6f), new Vector3(-166f, -3.2f, 106.6f));
    internal static readonly (Vector3 At, Vector3 Stand) CarportStockFront = (new Vector3(-163.6f, -3.97f, 107.75f), new Vector3(-163.6f, -3.35f, 107f));
    internal static readonly (Vector3 At, Vector3 Stand) CarportStockSide = (new Vector3(-162.55f, -3.96f, 107.1f), new Vector3(-163f, -3.35f, 106.9f));

    /// <summary>The kits' footprints: centre, yaw and half extents.</summary>
    internal static readonly (string Table, Vector3 At, float Yaw, float X, float Z)[] WestFootprints =
    {
        ("west-table", WestTableAt, WestTableYaw, 1.134f, 0.549f),
        ("west-stock", WestStockAt, WestStockYaw, 0.78f, 0.78f),
        ("inside-table", InsideTableAt, InsideTableYaw, 1.134f, 0.549f), ("inside-stock", InsideStockAt, InsideStockYaw, 0.78f, 0.78f)
    };

    /// <summary>Each on-site building storey's level; 0 is the bare pad.</summary>
    internal static int LevelOf(string phase) => phase switch
    {
        "storey-floor" or "floor" => 1,
        "storey-frame" or "frame" => 2,
        "storey-walls" or "walls" => 3,
        "storey-rafters" or "rafters" => 4,
        "storey-roof" or "roof" => 5,
        "complete" => 6,
        _ => 0
    };

    /// <summary>
    /// Levels 1 and 2 share one From/To pair. Every other level, including 0 and complete, returns
    /// null.
    /// </summary>
    internal static (Vector3 From, Vector3 To)? Weld(int level) => level switch
    {
        1 => (new Vector3(-168.85f, -3.96f, 112.5f), new Vector3(-169.68f, -1.85f, 112.5f)),
        2 => (new Vector3(-168.85f, -3.96f, 112.5f), new Vector3(-169.68f, -1.85f, 112.5f)),
        _ => null
    };

    /// <summary>The helper's stand beside the foreman.</summary>
    internal static (Vector3 At, Vector3 Stand) Helper(bool secondary) => secondary ? EastWallCheck : PorchPost;

    /// <summary>The foreman's station: the survey on the bare pad, the table once building.</summary>
    internal static (Vector3 At, Vector3 Stand) Foreman(int level, bool secondary) => level switch
    {
        0 => secondary ? SurveyPorch : SurveyRoof,
        _ => secondary ? TableSide : TableFront
    };

    /// <summary>The carpenter's station: by the stock once building.</summary>
    internal static (Vector3 At, Vector3 Stand) Carpenter(int level, bool secondary) => level switch
    {
        0 => secondary ? EastWallCheck : PorchPost,
        _ => secondary ? StockSide : StockFront
    };

    /// <summary>
    /// The yard for a build level: storeys 1-5 lay the site, complete leaves the tidied yard.
    /// </summary>
    internal static void Add(WorldStateDefinition state, int level)
    {
        // The site carrier copies the porch beam template, with its colliders excluded and no mesh
        // of its own, at the frame pivot with only the frame yaw. That is the same placement
        // Turned gives at yaw 0, so the world-space boxes added by Site's Block calls are placed
        // without an extra turn.
        CopyDefinition site = new()
        {
            Id = "storey-site", Template = Anchor, Frame = Property, OwnMesh = false,
            Obstacle = false, Exclude = { "Colliders" }, At = new LocalPoint(PropertyPivot, PropertyYaw)
        };
        // Both level checks leave level 0, the bare pad, with its stair tree and no path.
        if (level >= 1)
            MapTrees.Remove(state, "stair-tree", StairTree.x, StairTree.y);
        if (level >= 1)
            Path(state, level);
        // Levels 0 through 5, and any negative level, get the working site; level 6 and above get
        // the cleared yard.
        if (level <= 5)
            Site(state, site, level);
        else
            Cleared(state);
        // Only Site adds boxes to this carrier: the fire drum, the generator and, up to level 3,
        // the barrels. The cleared yard therefore adds no carrier at all.
        if (site.Boxes.Count > 0)
            state.Copies.Add(site);
    }

    /// <summary>The path's width over the build's life.</summary>
    internal static float PathWidth(int level) =>
        Mathf.Min(0.5f + 0.25f * (Mathf.Min(level, 5) - 1), 1.5f);

    /// <summary>The path from the car to the measure, dirt until the build completes and it turns to gravel.</summary>
    private static void Path(WorldStateDefinition state, int level)
    {
        // PathWidth grows by a quarter metre per level, from 0.5 at level 1 to 1.5 at level 5, and
        // stays at 1.5 after that. So half runs from 0.25 to 0.75.
        float half = PathWidth(level) * 0.5f;
        // Hides story-side objects in a strip along x from PathFromX to PathToX, y −20 to 20, and
        // as wide as the path around the centreline. At level 3, for example, that is z 111.6 to
        // 112.6.
        state.Rules.Add(new ObjectRule
        {
            Id = "crew-path", Name = "", Side = WorldSide.StoryOnly, Effect = ObjectEffect.Hide,
            Area = BoundsOf(PathFromX, -20f, PathCentreZ - half, PathToX, 20f, PathCentreZ + half)
        });
        // From level 6 the path gets gravel paint plus a wider hide that takes in the grass. The
        // early return means the dirt paint below is never added.
        if (level >= 6)
        {
            // Gravel covers a fixed rectangle, z 111.2 to 113.7, reaching a little past both path
            // ends instead of following the dirt polyline.
            state.Rules.Add(new ObjectRule
            {
                Id = "crew-path-gravel", Name = "", Side = WorldSide.StoryOnly, Effect = ObjectEffect.Paint,
                PaintLayer = ForecourtLayer, PaintStrength = 1f,
                Area = BoundsOf(PathFromX - 0.3f, -20f, 111.2f, PathToX + 0.2f, 20f, 113.7f)
            });
            state.Rules.Add(new ObjectRule
            {
                Id = "crew-path-grass", Name = "", Side = WorldSide.StoryOnly, Effect = ObjectEffect.Hide,
                Area = BoundsOf(PathFromX - 1.85f, -20f, 110.9f, PathToX + 0.4f, 20f, 114f)
            });
            return;
        }
        // PaintWidth takes the full width, whereas the hide rule above used half the width on each
        // side of the centreline.
        ObjectRule path = new()
        {
            Id = "crew-path-dirt", Name = "", Side = WorldSide.StoryOnly, Effect = ObjectEffect.Paint,
            PaintLayer = "Terrain_Dirt", PaintStrength = 0.85f,
            PaintWidth = PathWidth(level)
        };
        // The dirt line dips 0.25 and then 0.15 south of the centreline between its two ends, so
        // it wanders instead of running straight.
        path.PaintPath.AddRange(new[]
        {
            new Vector2(PathFromX, PathCentreZ),
            new Vector2(-160.5f, PathCentreZ - 0.25f),
            new Vector2(-159.3f, PathCentreZ - 0.15f),
            new Vector2(PathToX, PathCentreZ)
        });
        state.Rules.Add(path);
    }

    /// <summary>
    /// The storey's yard art, copied and turned with the frame: the construction kit stands and
    /// the crew's spare stock dwindles toward the roof, with each storey's own offcuts.
    /// </summary>
    private static void Site(WorldStateDefinition state, CopyDefinition site, int level)
    {
        SiteTable(state);
        // Stock dwindles from 12 planks at level 1, through 8, 6 and 4, to 2 at level 5. Level 0
        // falls to the default and also gets 2.
        Stock(state, level switch { 1 => 12, 2 => 8, 3 => 6, 4 => 4, _ => 2 });
        state.Copies.Add(Copy("site-fire-drum", Camp + "DrumFirepit", FireDrumPivot, FireDrumAt, 17f));
        // The drum copy is visual only, so a solid box on the site carrier blocks its 0.64 by 0.64
        // footprint to a height of 0.9.
        Block(site, "site-fire-drum-block", FireDrumAt.x - 0.32f, FireDrumAt.y,
            FireDrumAt.z - 0.32f, FireDrumAt.x + 0.32f, FireDrumAt.y + 0.9f, FireDrumAt.z + 0.32f);
        Cinderblock(state, "site-cinderblock-a", -158.85f, -3.95f, 118.05f, 23f);
        Cinderblock(state, "site-cinderblock-b", -159.75f, -4f, 119.45f, -38f);
        // The generator target is held in a local so that its 0.7 by 1.0 block, 0.7 high, can be
        // centred on it.
        Vector3 generator = new Vector3(-159.3f, -4f, 120.6f);
        state.Copies.Add(Copy("site-generator", BuildSite + "SM_Prop_Generator_01", GeneratorPivot, generator, 85f));
        Block(site, "site-generator-block", generator.x - 0.35f, generator.y, generator.z - 0.5f,
            generator.x + 0.35f, generator.y + 0.7f, generator.z + 0.5f);
        state.Copies.Add(Copy("site-jerry-can", Camp + "Jerry Can", JerryCanPivot,
            new Vector3(-158.8f, -3.95f, 121.4f), yaw: 152));
        state.Copies.Add(Copy("site-bucket", Camp + "SM_Prop_Bucket_01", BucketPivot,
            new Vector3(-163.35f, -4.03f, 119.4f), yaw: 47));
        state.Copies.Add(Copy("site-sign", BuildSite + "CS_sign_02", SignPivot,
            new Vector3(-158.9f, -3.9f, 109.4f), yaw: -80));
        // Both cones share one source pivot; only their targets differ.
        state.Copies.Add(Copy("site-cone-0", BuildSite + "TrafficCone/trafficcone", ConePivot,
            new Vector3(-160.9f, -3.72f, 110.45f), 0f));
        state.Copies.Add(Copy("site-cone-1", BuildSite + "TrafficCone/trafficcone", ConePivot,
            new Vector3(-159.7f, -3.72f, 110.65f), 0f));
        // The barrel stack and its 1.48-square block are present up to level 3 and gone from level
        // 4.
        if (level <= 3)
        {
            Vector3 barrels = new Vector3(-161.2f, -3.99f, 124.25f);
            state.Copies.Add(Copy("site-barrels", ManorSite + "SM_Prop_BarrelStack_01", BarrelsPivot, barrels, 6f));
            Block(site, "site-barrels-block", barrels.x - 0.74f, barrels.y, barrels.z - 0.74f,
                barrels.x + 0.74f, barrels.y + 1f, barrels.z + 0.74f);
        }
        // Every site level gets this ground pile from seed 5. The switch below then adds each
        // storey's piles on the upper boards, and level 0 gets none of them.
        Offcuts(state, "ground-offcuts", -162.6f, -3.9f, 119.6f, 0.3f, 5);
        // Each pile has its own seed, so its layout differs from the others but is the same on
        // every run. Case 5 reuses the id room-offcuts-east from case 3, with a different seed and
        // radius.
        switch (level)
        {
            case 1:
                Offcuts(state, "roof-debris-middle", -170.4f, UpperBoards, 116.6f, 0.5f, 83);
                Offcuts(state, "roof-debris-west", -175f, UpperBoards, 110.6f, 0.4f, 89);
                Offcuts(state, "roof-debris-north", -167.6f, UpperBoards, 120.6f, 0.38f, 97);
                Offcuts(state, "roof-debris-ground", -163.25f, -3.83f, 120.4f, 0.42f, 79);
                Offcuts(state, "floor-offcuts-south", -172.8f, UpperBoards, 112.6f, 0.35f, 11);
                Offcuts(state, "floor-offcuts-east", -166.5f, UpperBoards, 118.4f, 0.3f, 23);
                Offcuts(state, "floor-offcuts-stray", -174.6f, UpperBoards, 119.6f, 0.14f, 37);
                break;
            case 2:
                Offcuts(state, "frame-offcuts-south", -172.8f, UpperBoards, 112.6f, 0.42f, 13);
                Offcuts(state, "frame-offcuts-east", -166.5f, UpperBoards, 118.4f, 0.36f, 29);
                Offcuts(state, "frame-offcuts-north", -171.2f, UpperBoards, 119.8f, 0.3f, 41);
                Offcuts(state, "frame-offcuts-balcony", -167.4f, UpperBoards, 114.1f, 0.16f, 43);
                Offcuts(state, "frame-offcuts-stray", -174.6f, UpperBoards, 119.6f, 0.14f, 47);
                break;
            case 3:
                Offcuts(state, "room-offcuts-south", -173.2f, UpperBoards, 113.4f, 0.3f, 53);
                Offcuts(state, "room-offcuts-east", -166.8f, UpperBoards, 119.2f, 0.3f, 59);
                Offcuts(state, "room-offcuts-north", -172.6f, UpperBoards, 118f, 0.22f, 61);
                break;
            case 4:
                Offcuts(state, "rafter-offcuts-south", -173.2f, UpperBoards, 113.4f, 0.32f, 101);
                Offcuts(state, "rafter-offcuts-east", -166.8f, UpperBoards, 119.2f, 0.26f, 103);
                Offcuts(state, "rafter-offcuts-north", -172.6f, UpperBoards, 118f, 0.2f, 107);
                break;
            case 5:
                Offcuts(state, "room-offcuts-east", -166.8f, UpperBoards, 119.2f, 0.2f, 67);
                Offcuts(state, "room-offcuts-stray", -173.2f, UpperBoards, 113.4f, 0.14f, 71);
                break;
        }
    }

    /// <summary>
    /// The yard once the build is complete: the camp's remnants idle by the path and the
    /// garden comes back.
    /// </summary>
    private static void Cleared(WorldStateDefinition state)
    {
        // The trash can and crate go through Loose; the trash drum stays as Copy made it.
        state.Copies.Add(Loose(Copy("yard-trash-can", Camp + "Trash Can Prop",
            TrashCanPivot, new Vector3(-163.1f, -3.94f, 122.15f), yaw: 21)));
        state.Copies.Add(Copy("yard-trash-drum", Camp + "Liquid Drum Hollow with trash",
            TrashDrumPivot, new Vector3(-162.2f, -3.95f, 123.35f), yaw: -47));
        state.Copies.Add(Loose(Copy("yard-crate", Camp + "Wood Crate Prop (1)", CratePivot,
            new Vector3(-163.2f, -3.97f, 123.6f), yaw: 64)));
        Cinderblock(state, "yard-cinderblock", PathFromX, -3.98f, 124.15f, 118f);
        Garden(state);
    }

    /// <summary>The yard's own planting, back where the house had it.</summary>
    private static void Garden(WorldStateDefinition state)
    {
        // Both beds use the bed shrub at 0.75 scale, turned differently.
        Bed(state, "garden-bed-house", new Vector3(-162.85f, -3.97f, 116.05f), 20f);
        Bed(state, "garden-bed-street", new Vector3(-160.55f, -4f, 117.5f), -35f);
        // The loose shrub is copied at 0.45 scale.
        state.Copies.Add(Copy("garden-shrub-skip", LooseShrub, LooseShrubPivot,
            new Vector3(-160.3f, -4f, 120.1f), 75f, 0.45f));
        state.Copies.Add(Copy("garden-mailbox", Mailbox, MailboxPivot, new Vector3(-159.8f, -4f, 103.9f), yaw: 270));
        // This trash can reuses WestStockYaw, 12°, for its turn.
        state.Copies.Add(Loose(Copy("garden-trash-can", Camp + "Trash Can Prop",
            TrashCanPivot, new Vector3(-160.15f, -3.99f, 102.85f), yaw: WestStockYaw)));
    }

    private static void Bed(WorldStateDefinition state, string id, Vector3 at, float yaw)
    {
        // Excluding the named child keeps the shrub's rustle sound out of each bed copy.
        CopyDefinition copy = Copy(id, BedShrub, BedShrubPivot, at, yaw, 0.75f);
        copy.Exclude.Add("Bush rustle sound");
        state.Copies.Add(copy);
    }

    /// <summary>Loose art: a plain copy rather than a visual-only, independent mesh.</summary>
    private static CopyDefinition Loose(CopyDefinition copy)
    {
        // Reverses the two flags that Copy sets to true; Copy's Obstacle = false is left
        // unchanged.
        copy.VisualOnly = false;
        copy.IndependentMesh = false;
        return copy;
    }

    /// <summary>The west work kit, table and stock; the prefix tells the maps apart.</summary>
    internal static void WestKit(WorldStateDefinition state, string prefix, int planks, int seed)
    {
        // Places the table at WestTableAt turned 8°, the stock at WestStockAt turned 12° and the
        // bucket at 113°. The offcuts are scattered with the caller's seed.
        Kit(state, prefix, WestTableAt, WestTableYaw, WestStockAt, WestStockYaw,
            new Vector3(-183.5f, -4f, 116.2f), 113,
            new Vector3(-185.8f, -4.03f, 110.4f), planks, seed);
    }

    /// <summary>The sunroom's work kit.</summary>
    internal static void InsideKit(WorldStateDefinition state, string prefix, int planks, int seed)
    {
        // The bucket and offcuts sit at SunroomFloor height, −3.7, rather than at ground level.
        Kit(state, prefix, InsideTableAt, InsideTableYaw, InsideStockAt, InsideStockYaw,
            new Vector3(-181.6f, SunroomFloor, 114.9f), 40,
            new Vector3(-179.8f, SunroomFloor, 116.6f), planks, seed);
    }

    /// <summary>The carport's work kit, under the eave.</summary>
    internal static void CarportKit(WorldStateDefinition state, int planks, int seed)
    {
        // The carport kit has a fixed prefix, and neither its table nor its stock is turned.
        Kit(state, "carport-kit", CarportTableAt, 0f, CarportStockAt, 0f,
            new Vector3(-164.9f, -3.96f, 107.6f), 61,
            new Vector3(-165.4f, -3.96f, 107.95f), planks, seed);
    }

    /// <summary>The table with its plan, a bucket, the stock on a pallet, and offcuts.</summary>
    private static void Kit(WorldStateDefinition state, string prefix,
        Vector3 tableAt, float tableYaw, Vector3 stockAt, float stockYaw,
        Vector3 bucket, float bucketYaw, Vector3 offcuts, int planks, int seed)
    {
        SiteTable(state, prefix, tableAt, tableYaw);
        Stock(state, prefix, stockAt, stockYaw, planks);
        // The bucket target is lowered by BucketUprightDrop before Copy offsets it by the bucket's
        // source pivot.
        state.Copies.Add(Copy(prefix + "-bucket", Camp + "SM_Prop_Bucket_01", BucketPivot,
            bucket - new Vector3(0f, BucketUprightDrop, 0f), bucketYaw));
        // Kit piles always use radius 0.25, which gives (int)(0.25 × 14) = 3 pieces per layer.
        Offcuts(state, prefix + "-offcuts", offcuts.x, offcuts.y, offcuts.z, 0.25f, seed);
    }

    /// <summary>A box carrier turned about its own centre by the given yaw.</summary>
    private static CopyDefinition Turned(string id, Vector3 centre, float yaw)
    {
        // The position subtracts the centre's offset from PropertyPivot, turned by yaw, from the
        // centre itself, and adds yaw to the frame yaw. At yaw 0 this reduces to PropertyPivot
        // with the frame yaw alone, the same as Add's site carrier.
        return new CopyDefinition
        {
            Id = id, Template = Anchor, Frame = Property, OwnMesh = false, Obstacle = false,
            Exclude = { "Colliders" },
            At = new LocalPoint(centre - Quaternion.Euler(0f, yaw, 0f) * (centre - PropertyPivot), yaw + PropertyYaw)
        };
    }

    private static void SiteTable(WorldStateDefinition state)
    {
        // The site's own table uses the "site" prefix and no extra turn.
        SiteTable(state, "site", TableAt, 0f);
    }

    /// <summary>The folding table, its blocking box and the paper plan on its top.</summary>
    private static void SiteTable(WorldStateDefinition state, string prefix, Vector3 at, float yaw)
    {
        state.Copies.Add(Copy(prefix + "-table", FoldingTable, FoldingTablePivot, at, yaw, TableScale));
        float halfDepth = 0.549f;
        float halfWidth = 1.134f;
        // At TableScale 0.9 the table top is 0.75 × 0.9 = 0.675 above at.y. For the site table
        // that is −3.96 + 0.675 = −3.285.
        float top = at.y + 0.75f * TableScale;
        // The block and the plan are written axis-aligned in world x and z; the Turned carrier
        // applies the table's yaw to them about at.
        CopyDefinition blocks = Turned(prefix + "-table-boxes", at, yaw);
        // The half extents, 1.134 by 0.549, match the table entries in WestFootprints.
        Block(blocks, prefix + "-table-block", at.x - halfWidth, at.y, at.z - halfDepth, at.x + halfWidth, top, at.z + halfDepth);
        // The plan is a 0.5 by 0.32 paper face whose underside is 2 mm above the table top, so it
        // never shares a plane with the block's top.
        Face(blocks, prefix + "-table-plan", "clipboard_paper_mat",
            at.x - 0.25f, top + 0.002f, at.z - 0.16f, at.x + 0.25f, top + 0.004f, at.z + 0.16f);
        state.Copies.Add(blocks);
    }

    private static void Stock(WorldStateDefinition state, int planks)
    {
        // The site pallet sits at StockAt with no turn.
        Stock(state, "site", StockAt, 0f, planks);
    }

    /// <summary>The pallet of stock: planks in rows of four, stacked layer on layer.</summary>
    private static void Stock(WorldStateDefinition state, string prefix, Vector3 at, float yaw, int planks)
    {
        state.Copies.Add(Copy(prefix + "-pallet", Pallet, PalletPivot, at, yaw));
        CopyDefinition blocks = Turned(prefix + "-pallet-boxes", at, yaw);
        // The block is 1.56 square and 0.55 high; its half extent, 0.78, matches the stock entries
        // in WestFootprints.
        Block(blocks, prefix + "-pallet-block", at.x - 0.78f, at.y, at.z - 0.78f, at.x + 0.78f, at.y + 0.55f, at.z + 0.78f);
        state.Copies.Add(blocks);
        Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
        // Each plank's small sideways jitter is looked up by plank index. The array holds twelve
        // entries, the largest count Site asks for.
        float[] shifts = { 0.015f, -0.025f, 0.005f, -0.01f, 0.03f, -0.015f, 0.01f, -0.03f, 0.02f, 0f, -0.02f, 0.025f };
        for (int i = 0; i < planks; i++)
        {
            // Planks fill four rows before a new layer starts; plank 5, for example, is layer 1,
            // row 1.
            int layer = i / 4;
            int row = i % 4;
            // Rows sit 0.125 apart across z, at −0.1875, −0.0625, 0.0625 and 0.1875, with x taken
            // from shifts. The offset is turned by the pallet's yaw so the rows follow the pallet.
            Vector3 offset = turn * new Vector3(shifts[i], 0f, (row - 1.5f) * 0.125f);
            // Each layer is centred half a plank thickness above 0.202 plus whole layers below it,
            // with 2 mm added per layer and 5 mm per row, so no two planks share a height. Plank 5
            // lifts 0.202 + 0.06 + 0.002 + 0.005 = 0.269.
            float lift = 0.202f + PlankThickness * (0.5f + layer) + layer * 0.002f + row * 0.005f;
            // Passing PropertyYaw + yaw turns each plank a further 90° beyond the pallet's own
            // turn, on top of the frame yaw that Copy adds itself.
            state.Copies.Add(Copy(prefix + "-plank-" + i, Plank, PlankPivot,
                at + offset + new Vector3(0f, lift, 0f), PropertyYaw + yaw));
        }
    }

    private static void Cinderblock(WorldStateDefinition state, string id, float x, float floor, float z, float yaw)
    {
        state.Copies.Add(Copy(id, Camp + "Cinderblock (1)", CinderblockPivot, new Vector3(x, floor, z), yaw));
    }

    /// <summary>
    /// A seeded scatter of offcuts in three turned layers: each piece a face box, kept apart
    /// from its neighbours so no two faces share a plane.
    /// </summary>
    private static void Offcuts(WorldStateDefinition state, string id, float x, float floor, float z, float radius, int seed)
    {
        // Seeding means the same seed rebuilds the identical scatter on every call.
        System.Random random = new System.Random(seed);
        float Between(float from, float to) => from + (float)random.NextDouble() * (to - from);
        Vector3 centre = new Vector3(x, floor, z);
        // Pieces per layer scale with radius: 0.5 gives 7 and 0.3 gives 4. Below about 0.143 the
        // count would be 1 or 0, so 0.14 is raised to 2.
        int count = Math.Max(2, (int)(radius * 14f));
        // bottoms and tops collect entries across all three layers, while xs and zs start empty
        // for each layer.
        List<(float Y, float X, float Z, float Reach)> bottoms = new();
        List<float> tops = new();
        // One random base turn is drawn per pile. Each layer adds 60° and up to ±10°, so the three
        // layers cross one another.
        float turn = Between(0f, 180f);
        for (int layer = 0; layer < 3; layer++)
        {
            float yaw = turn + layer * 60f + Between(-10f, 10f);
            CopyDefinition pile = Turned(id + "-" + layer, centre, yaw);
            List<float> xs = new();
            List<float> zs = new();
            for (int i = 0; i < count; i++)
            {
                float angle = Between(0f, 2f * Mathf.PI);
                // Taking the square root of a uniform draw spreads pieces evenly over the disc
                // instead of crowding them near the centre.
                float distance = radius * Mathf.Sqrt(Between(0f, 1f));
                float px = x + Mathf.Cos(angle) * distance;
                float pz = z + Mathf.Sin(angle) * distance;
                // On average one piece in three is a thin, wide board; the rest are thicker,
                // narrow timber.
                bool board = random.Next(3) == 0;
                float halfLength = Between(0.07f, 0.22f);
                float halfWidth = board ? Between(0.05f, 0.09f) : Between(0.022f, 0.035f);
                // A piece at the centre may lift by up to 6 cm; at the rim distance equals radius,
                // so its lift is 0.
                float lift = Between(0f, (1f - distance / radius) * 0.06f);
                float thickness = board ? Between(0.016f, 0.022f) : Between(PlankThickness, 0.055f);
                // This is the piece's offset turned by yaw. It is used only for SinkApart's
                // overlap test, because the carrier turns the box itself.
                Vector3 local = Quaternion.Euler(0f, yaw, 0f) * new Vector3(px - x, 0f, pz - z);
                // Bottoms start 8 mm below floor plus lift. Reach is the piece's half diagonal;
                // for example, 0.2 by 0.05 gives about 0.206.
                float bottom = SinkApart(bottoms, floor - 0.008f + lift, floor, local.x, local.z,
                    Mathf.Sqrt(halfLength * halfLength + halfWidth * halfWidth));
                // Tops step upward in 3 mm steps against every earlier top in the pile, across all
                // layers.
                float top = Apart(tops, floor + lift + thickness, 0.003f);
                // Lower edges step by −3 mm and upper edges by +3 mm, so resolving a clash only
                // ever enlarges a piece.
                float x1 = Apart(xs, px - halfLength, -0.003f);
                float x2 = Apart(xs, px + halfLength, 0.003f);
                float z1 = Apart(zs, pz - halfWidth, -0.003f);
                float z2 = Apart(zs, pz + halfWidth, 0.003f);
                Face(pile, "piece-" + i, board ? Boards : Timber, x1, bottom, z1, x2, top, z2);
            }
            state.Copies.Add(pile);
        }
    }

    /// <summary>
    /// A bottom height near <paramref name="value"/>, within a little of the floor, that no
    /// overlapping piece already uses.
    /// </summary>
    private static float SinkApart(List<(float Y, float X, float Z, float Reach)> used, float value, float floor, float x, float z, float reach)
    {
        // A height counts as clear unless an earlier piece, within the two pieces' combined reach,
        // has its bottom within 0.0025 of that height.
        bool Clear(float y) => !used.Any(u => Math.Abs(u.Y - y) < 0.0025f &&
            (u.X - x) * (u.X - x) + (u.Z - z) * (u.Z - z) < (u.Reach + reach) * (u.Reach + reach));
        // The allowed band reaches no more than 0.035 below the floor and no higher than 0.002
        // below it, unless value itself is higher.
        float lowest = floor - 0.035f;
        float highest = Math.Max(value, floor - 0.002f);
        // This is the fallback used when no probe succeeds: value clamped into the band.
        float chosen = Mathf.Clamp(value, lowest, highest);
        // Probes alternate 3 mm below and then above value, out to 69 mm either way, and take the
        // first clear height inside the band. At step 0 both probes test value itself, and the
        // lower probe wins any tie.
        for (int step = 0; step < 24; step++)
        {
            float down = value - step * 0.003f;
            float up = value + step * 0.003f;
            if (down >= lowest && down <= highest && Clear(down))
            {
                chosen = down;
                break;
            }
            if (up >= lowest && up <= highest && Clear(up))
            {
                chosen = up;
                break;
            }
        }
        // The chosen height is recorded even when it is the fallback, so later pieces steer clear
        // of it.
        used.Add((chosen, x, z, reach));
        return chosen;
    }

    /// <summary>Steps a value until no used one lies within a quarter millimetre.</summary>
    private static float Apart(List<float> used, float value, float step)
    {
        // Moves value by step on each pass until every used value is at least 0.0025 away; the
        // sign of step sets the direction.
        while (used.Any(u => Math.Abs(u - value) < 0.0025f))
            value += step;
        used.Add(value);
        return value;
    }

    /// <summary>A visual-only copy of a world prop, moved from its source pivot to the target spot.</summary>
    private static CopyDefinition Copy(string id, string template, Vector3 source, Vector3 target, float yaw, float scale = 1f)
    {
        // The source pivot's offset from PropertyPivot is scaled, turned by yaw and taken away
        // from target, and the frame yaw is added to yaw. For example, with yaw 0 and scale 1 the
        // pallet's offset is (112.0474, 3.652, 27.6308), so a target of StockAt gives At =
        // (−274.7974, −7.602, 95.1192).
        return new CopyDefinition
        {
            Id = id, Template = template, Frame = Property, Scale = scale,
            At = new LocalPoint(target - Quaternion.Euler(0f, yaw, 0f) * (scale * (source - PropertyPivot)), yaw + PropertyYaw),
            IndependentMesh = true, VisualOnly = true, Obstacle = false
        };
    }

    private static void Block(CopyDefinition copy, string id, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        // Solid boxes are where the blocking comes from, since every copy from Copy is visual only
        // with Obstacle set false.
        copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Solid, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
    }

    private static void Face(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        // Visual boxes carry a material and are used for the table plan and every offcut piece.
        copy.Boxes.Add(new BoxDefinition
        {
            Id = id, Kind = BoxKind.Visual, Material = material, TileMetres = 1f,
            Box = BoundsOf(x1, y1, z1, x2, y2, z2)
        });
    }

    private static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        Bounds bounds = default;
        // SetMinMax takes the two corners as given, so each caller passes the lower x, y and z
        // first.
        bounds.SetMinMax(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));
        return bounds;
    }
}
