/*
 * Describes the cellar under the motel back room as data for a world state. Add's result depends
 * on a progress level. Below Done it draws only the boarded patch (plus two battens from Walls
 * on). At Done it adds hide and collision rules, rebuilds the room floor around the opening, lays
 * out Shell, Stairs, Footing and Slot, and registers two buildable grids. Jamb, Carve, Navigation
 * and Probes are separate entry points for callers. GridTile is used by Buildable and is also
 * callable on its own, so a tile check and the registered tile list share one origin and one set
 * of furniture footprints.
 */
using Based.Runtime;
using MapExpansions;
using UnityEngine;

namespace Based.Content.MotelRoom;

/// <summary>
/// The cellar under the motel back room: the shell, the stairs down, the false wall with its slot, the floor
/// cuts over it, and the buildable grids of the room and the annex.
/// </summary>
internal static class MotelCellar
{
    public const string DigState = "cellar-dig";
    public const string ShellState = "cellar-shell";
    public const string State = "cellar";

    /// <summary>
    /// Progress levels for Add and GraffitiShift; Add compares them with &lt; and &gt;=, so their
    /// numeric order matters.
    /// </summary>
    internal const int Dig = 1;
    internal const int Walls = 2;
    internal const int Done = 3;
    private const string Concrete = "concrete_grey2";
    private const string Wallpaper = "wallpaper light yellow";
    private const string Trim = "wood_mediumbrown";
    private const string Boards = "Wood1";

    /// <summary>
    /// World coordinates: x grows east, z grows north, y is height. The bounds and geometry calls
    /// here take west, bottom, south, east, top, north in that order.
    /// </summary>
    internal const float CellarFloor = -2.40f; // floor top
    internal const float SlabBottom = 0.42f;
    internal const float SlabTop = 0.50f;
    private const float InnerWest = -73.88f;
    private const float InnerEast = -68.20f;
    internal const float RoomSouth = 81.66f;
    internal const float RoomNorth = 86.31f;
    internal const float ShellModelNorth = 86.40f;
    /// <summary>
    /// Worked: 86.31 − 86.40 = −0.09.
    /// </summary>
    internal const float NorthShift = RoomNorth - ShellModelNorth;

    internal const float AnnexDug = 75.95f;
    internal const float AnnexSouth = 76.15f;
    internal const float AnnexEast = -68.30f;
    private const float WallThickness = 0.30f;
    /// <summary>
    /// Half of GridTileSize; Buildable adds it to move the grid origin from the corner of tile
    /// (0,0) to its centre.
    /// </summary>
    private const float HoleCell = 0.25f;
    internal const float FalseFace = 80.7f;
    internal const float SlotSouth = 80.73f;
    internal const float SlotNorth = 81.60f;
    internal const float SlotTop = 3.00f;
    internal const float DoorTop = 2.72f;
    private const float Tread = 0.26f;
    private const int UpperRisers = 13;
    private const int LowerRisers = 4;
    internal const float LandingY = -1.70f;
    private const float LandingEast = -73.013f;
    internal const float ArchWest = -69.60f;
    internal const float ArchEast = -68.40f;
    internal const float ArchTop = -0.10f;
    public const string ExtensionId = "motel-cellar";
    public const string AnnexExtensionId = "motel-cellar-annex";

    internal const int GridRows = 9;
    internal const int GridColumns = 11;
    internal const float RoomGridWest = -73.77f;
    internal const float RoomGridNorth = 86.26f;
    internal const float AnnexGridWest = -73.84f;
    internal const float AnnexGridNorth = FalseFace - 0.01f;
    private const float GridTileSize = 0.5f;

    internal const float InnerWestFace = InnerWest;
    /// <summary>
    /// Worked: OuterSouth = 75.95 − 0.30 = 75.65, OuterWest = −74.18, OuterEast = −67.90.
    /// </summary>
    internal const float OuterSouth = AnnexDug - WallThickness;

    internal const float OuterWest = InnerWest - WallThickness;
    internal const float OuterEast = InnerEast + WallThickness;

    private const float CarveNorth = 80.4f;

    internal static Bounds SlotCut => SiteKit.BoundsOf(InnerWest - 0.03f, -3.00f, 80.65f, -69.893f, SlotTop, SlotNorth);

    /// <summary>
    /// Same as SlotCut except the south edge: it starts 0.005 north of the false wall face instead
    /// of at 80.65.
    /// </summary>
    internal static Bounds SlotCutLining =>
        SiteKit.BoundsOf(InnerWest - 0.03f, -3.00f, FalseFace + 0.005f, -69.893f, SlotTop, SlotNorth);

    internal static Bounds AnnexAirCut => SiteKit.BoundsOf(
        InnerWest, -3.00f, AnnexDug, InnerEast, 0.415f, FalseFace);

    internal static Bounds ArchCut => SiteKit.BoundsOf(
        ArchWest, -3.00f, 80.65f, ArchEast, ArchTop, 81.76f);

    /// <summary>
    /// Bounds are strict. The band from FalseFace to RoomSouth (z 80.7–81.66) is excluded, and so
    /// is anything at or below y −0.9. Example: (−71, 0, 78) gives true; (−71, 0, 81.0) gives false
    /// because z is neither below 80.7 nor above 81.66.
    /// </summary>
    internal static bool InAir(Vector3 p)
    {
        return p.x > InnerWest && p.x < InnerEast && p.z > AnnexSouth && p.z < RoomNorth
            && (p.z < FalseFace || p.z > RoomSouth)
            && p.y > -0.9f && p.y < SlabBottom;
    }

    /// <summary>
    /// Any level below Done gets zero.
    /// </summary>
    internal static float GraffitiShift(int cellar) => cellar == Done ? 0.2400055f : 0f;

    internal static void Add(WorldStateDefinition state, CopyDefinition geometry, int cellar)
    {
        // Before Done, only the boarded face over the opening is drawn and the method returns. No
        // rules, floor blocks or grids are added.
        if (cellar < Done)
        {
            SiteKit.Face(geometry, "cellar-boards", Boards,
                -69.873f, 0.73f, 80.96f, -69.857994f, 2.77f, 81.64001f);

            if (cellar >= Walls)
            {
                foreach (var (id, y) in new[] { ("low", 1.07f), ("high", 2.27f) })
                {
                    SiteKit.Face(geometry, "cellar-batten-" + id, Boards,
                        -69.857994f, y, 80.990005f, -69.833f, y + 0.10f, 81.61f);
                }
            }

            return;
        }

        // Hides, together with their collision, objects named by DigState inside the cellar
        // footprint, padded by 0.05 on x and z.
        state.Rules.Add(new ObjectRule
        {
            Id = "cellar-holes", Name = DigState, Side = WorldSide.Both, Effect = ObjectEffect.HideWithCollision,
            Area = SiteKit.BoundsOf(InnerWest - 0.05f, -1f, AnnexDug - 0.05f, InnerEast + 0.05f, 1f, RoomNorth + 0.05f)
        });

        // The thin box around (−70.95, 0.53, 84.05) picks out the room's floor cube under
        // InteriorColliders by its position.
        state.Rules.Add(new ObjectRule
        {
            Id = "cellar-room-floor", Name = "Cube", Parent = "InteriorColliders",
            Side = WorldSide.Both, Effect = ObjectEffect.CollisionOnly,
            Area = SiteKit.BoundsOf(-71f, 0.52f, 84f, -70.9f, 0.54f, 84.1f)
        });

        // Rebuilds the slab from y 0.51 to 0.72. West of x −69.893, nothing is built between
        // FalseFace 80.70 and SlotNorth 81.60, which leaves the stair slot open. East of it, the
        // two gap strips cover z 80.70–81.19 and 81.41–81.60.
        SiteKit.Block(geometry, "room-floor", -74.09f, 0.51f, SlotNorth, -67.79f, 0.72f, 86.91f);
        SiteKit.Block(geometry, "room-floor-gap", -69.893f, 0.51f, 81.41f, -67.79f, 0.72f, SlotNorth);
        SiteKit.Block(geometry, "annex-floor", -74.09f, 0.51f, 75.69f, -67.79f, 0.72f, FalseFace);
        SiteKit.Block(geometry, "annex-floor-gap", -69.893f, 0.51f, FalseFace, -67.79f, 0.72f, 81.19f);

        Shell(geometry);
        Stairs(geometry);
        Footing(geometry);
        Slot(geometry);

        // false registers the room grid under ExtensionId; true registers the annex grid under
        // AnnexExtensionId.
        state.PropertyExtensions.Add(Buildable(false));
        state.PropertyExtensions.Add(Buildable(true));
    }

    /// <summary>
    /// Furniture footprints in x/z. GridTile drops any tile that shares more than 0.05 with one of
    /// them on both axes.
    /// </summary>
    private static readonly (string Id, float West, float South, float East, float North)[] RoomStands = // x west, z south, x east, z north
    [
        ("mattress", -73.85f, 83.90f, -72.95f, 85.75f),
        ("buckets", -73.78f, 85.88f, -73.07f, 86.24f),
        ("Mr. Vance", -72.80f, 85.35999f, -72.30f, 86.21f),
        ("TV", -71.50f, 85.85f, -71.00f, 86.299995f),
        ("jar shelf", -70.70f, 86.009995f, -69.30f, 86.31f),
        ("spoons and foil", -72.98f, 83.42f, -72.42f, 83.78f),
    ];

    private static readonly (string Id, float West, float South, float East, float North)[] AnnexStands =
    [
        ("lower flight", InnerWest, 79.92f, -73.013f, FalseFace),
        ("hired hand", -70.85f, 76.35f, -70.35f, 76.85f)
    ];

    /// <summary>
    /// x counts rows southward and y counts columns eastward; indexes out of range return false.
    /// Tile (x, y) spans west + 0.5y to +0.5 and north − 0.5x down 0.5. Worked for room tile (0,0):
    /// x −73.77..−73.27, z 85.76..86.26. The mattress shares 0.5 on x but −0.01 on z, so it does
    /// not block the tile. The buckets share 0.5 and 0.36, so the tile is rejected.
    /// </summary>
    internal static bool GridTile(bool annex, int x, int y)
    {
        if (x < 0 || x >= GridRows || y < 0 || y >= GridColumns)
        {
            return false;
        }

        var originWest = annex ? AnnexGridWest : RoomGridWest;
        var originNorth = annex ? AnnexGridNorth : RoomGridNorth;
        var west = originWest + (y * GridTileSize);
        var north = originNorth - (x * GridTileSize);
        foreach (var (id, w, s, e, n) in (annex ? AnnexStands : RoomStands))
        {
            var sharesX = Mathf.Min(west + GridTileSize, e) - Mathf.Max(west, w);
            var sharesZ = Mathf.Min(north, n) - Mathf.Max(north - GridTileSize, s);
            if (sharesX > 0.05f && sharesZ > 0.05f) // more than a hem
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The grid covers 11 × 0.5 by 9 × 0.5. The room grid runs x −73.77..−68.27 and z 86.26..81.76,
    /// inside the room walls. The annex grid runs −73.84..−68.34 and 80.69..76.19, inside AnnexEast
    /// and AnnexSouth.
    /// </summary>
    private static PropertyExtensionDefinition Buildable(bool annex)
    {
        var originWest = annex ? AnnexGridWest : RoomGridWest;
        var originNorth = annex ? AnnexGridNorth : RoomGridNorth;
        var ext = new PropertyExtensionDefinition
        {
            Id = annex ? AnnexExtensionId : ExtensionId,
            PropertyCode = "motelroom",
            GridIndex = 0,
            GridOrigin = new Vector3(originWest + HoleCell, CellarFloor + 0.02f, originNorth - HoleCell)
        };
        for (var x = 0; x < GridRows; x++)
        {
            for (var y = 0; y < GridColumns; y++)
            {
                if (GridTile(annex, x, y))
                {
                    ext.Tiles.Add(new GridCoordinate(x, y));
                }
            }
        }

        // Each bounds box runs from 0.3 below the cellar floor up to the slab underside.
        ext.Bounds.Add(annex
            ? SiteKit.BoundsOf(InnerWest, CellarFloor - 0.3f, AnnexSouth, InnerEast, SlabBottom, FalseFace)
            : SiteKit.BoundsOf(InnerWest, CellarFloor - 0.3f, RoomSouth, InnerEast, SlabBottom, RoomNorth));
        return ext;
    }

    /// <summary>The cellar shell: floor at <see cref="CellarFloor"/>, the walls up to the slab.</summary>
    private static void Shell(CopyDefinition geometry)
    {
        var west = OuterWest;
        var east = OuterEast;
        var south = OuterSouth;
        // RoomNorth plus WallThickness: 86.31 + 0.30.
        var north = 86.61f;

        SiteKit.Solid(geometry, "cellar-floor", Concrete,
            west, CellarFloor - 0.2f, south, east, CellarFloor, north);
        SiteKit.Solid(geometry, "cellar-wall-west", Concrete,
            west, CellarFloor, south, InnerWest, SlabBottom, north);
        SiteKit.Solid(geometry, "cellar-wall-east", Concrete,
            InnerEast, CellarFloor, south, east, SlabBottom, north);
        // The south wall runs from OuterSouth 75.65 to AnnexSouth 76.15, so it is 0.50 thick. The
        // annex east lining is only 0.10 thick (−68.30..−68.20).
        SiteKit.Solid(geometry, "cellar-wall-south", Concrete,
            InnerWest, CellarFloor, south, InnerEast, SlabBottom, AnnexSouth);
        SiteKit.Solid(geometry, "cellar-wall-east-annex", Concrete,
            AnnexEast, CellarFloor, AnnexSouth, InnerEast, SlabBottom, FalseFace);
        SiteKit.Solid(geometry, "cellar-wall-north", Concrete,
            InnerWest, CellarFloor, RoomNorth, InnerEast, SlabBottom, north);

        // The two ceiling strips: the annex's and the room's.
        SiteKit.Face(geometry, "cellar-ceiling-annex", Concrete,
            InnerWest - 0.005f, SlabBottom, AnnexDug, InnerEast + 0.005f, 0.50f, 80.72f);
        SiteKit.Face(geometry, "cellar-ceiling-room", Concrete,
            InnerWest - 0.005f, SlabBottom, RoomSouth, InnerEast + 0.005f, 0.50f, RoomNorth);
    }

    /// <summary>
    /// The flight down: the upper risers to the landing, then the lower risers to the cellar floor.
    /// </summary>
    private static void Stairs(CopyDefinition geometry)
    {
        // Worked: rise = 2.42 / 13 ≈ 0.186. The loop builds 12 solids, each 0.26 further west and
        // one rise lower. Step 1 spans x −70.153..−69.893 with its top at 0.534. Step 12 ends at
        // LandingEast −73.013 with its top at −1.514. The thirteenth drop, down to the landing at
        // −1.70, needs no solid.
        var rise = (0.72f - LandingY) / UpperRisers;
        for (var i = 1; i < UpperRisers; i++)
        {
            var faceEast = -69.893f - ((i - 1) * Tread);
            var edgeWest = faceEast - Tread;
            SiteKit.Solid(geometry, "stair-upper-" + i, Concrete, edgeWest, CellarFloor, SlotSouth, faceEast, 0.72f - (i * rise), SlotNorth);
        }

        // A thin face covers the first riser from 0.534 up to just under the room floor.
        SiteKit.Face(geometry, "stair-riser-top", Concrete,
            -69.893f - 0.005f, 0.72f - rise, SlotSouth, -69.893f, 0.72f - 0.005f, SlotNorth);

        SiteKit.Solid(geometry, "stair-landing", Concrete,
            InnerWest, CellarFloor, FalseFace, LandingEast, LandingY, SlotNorth);
        // Worked: 0.70 / 4 = 0.175. Here faceEast and edgeWest hold z values, because the flight
        // turns to run south. Step 1 spans z 80.44..80.70 with its top at −1.875. Step 3 ends at z
        // 79.92 with its top at −2.225, which is the lower-flight footprint's south edge.
        var lowerRise = (LandingY - CellarFloor) / LowerRisers;
        for (var i = 1; i < LowerRisers; i++)
        {
            var faceEast = FalseFace - ((i - 1) * Tread);
            var edgeWest = faceEast - Tread;
            SiteKit.Solid(geometry, "stair-lower-" + i, Concrete,
                InnerWest, CellarFloor, edgeWest, LandingEast, LandingY - (i * lowerRise), faceEast);
        }

        // These pieces line the lower flight's east side between x −73.013 and −72.873.
        SiteKit.Face(geometry, "timber-lower-head", Concrete, -73.899994f, 0.33999997f, 80.6f, LandingEast, 0.48f, 80.75f);
        SiteKit.Face(geometry, "timber-lower-post", Concrete, LandingEast, LandingY, SlotSouth, -72.873f, 0.48f, 80.79f);
        var landSouth = 79.92f;
        SiteKit.Solid(geometry, "timber-lower-corner", Concrete, LandingEast, CellarFloor, 80.56f, -72.873f, 0.48f, FalseFace);
        SiteKit.Face(geometry, "timber-lower-side", Concrete, LandingEast, 0.33999997f, landSouth, -72.873f, 0.48f, 80.56f);
    }

    private static void Footing(CopyDefinition geometry)
    {
        // These solids fill the strip from FalseFace to RoomSouth around the stair slot. The arch
        // pieces leave an opening from ArchWest −69.60 to ArchEast −68.40, 1.20 wide, running from
        // the cellar floor up to ArchTop −0.10, which is 2.30 high.
        SiteKit.Solid(geometry, "footing-south", Concrete,
            LandingEast, CellarFloor, FalseFace, -69.893f, 0.73f, SlotSouth);
        SiteKit.Solid(geometry, "footing-north", Concrete,
            InnerWest, CellarFloor, SlotNorth, -69.893f, 0.72f - 0.01f, RoomSouth);
        SiteKit.Solid(geometry, "arch-head", Concrete,
            -69.893f, ArchTop, FalseFace, InnerEast, 0.72f - 0.01f, RoomSouth);
        SiteKit.Solid(geometry, "arch-west", Concrete,
            -69.893f, CellarFloor, FalseFace, ArchWest, ArchTop, RoomSouth);
        SiteKit.Solid(geometry, "arch-east", Concrete,
            ArchEast, CellarFloor, FalseFace, InnerEast, ArchTop, RoomSouth);
    }

    private static void Slot(CopyDefinition geometry)
    {
        // The false wall with its skirting, head and east end; then the slot: sill, north face, ceiling, end.
        SiteKit.Face(geometry, "false-wall", Wallpaper, InnerWest - 0.03f, 0.72f, FalseFace, -69.893f, 3.52f, 80.715f);
        SiteKit.Face(geometry, "false-wall-core", Concrete, -73.89f, 0.72f, 80.715f, -69.893f, 3.52f, SlotSouth);
        SiteKit.Face(geometry, "false-wall-skirting", Trim, -73.89f, 0.72f, 80.687996f, -69.952995f, 0.89000005f, FalseFace);
        SiteKit.Face(geometry, "false-wall-head", Wallpaper, -69.893f, 3.00f, FalseFace, -68.393f, 3.52f, 80.715f);
        SiteKit.Face(geometry, "false-wall-east", Wallpaper, -68.393f, 0.72f, FalseFace, -67.873f, 3.52f, 80.715f);
        SiteKit.Face(geometry, "false-wall-east-skirting", Trim,
            -68.333f, 0.72f, 80.687996f, -67.893f, 0.89000005f, FalseFace);

        // The faces use materials. The Block calls below span about the same extents without a
        // material.
        SiteKit.Face(geometry, "slot-sill", Concrete, -73.89f, SlabBottom, 80.71999f, LandingEast, 0.73f, SlotSouth);
        SiteKit.Face(geometry, "slot-north", Concrete, -73.88f, 0.72f - 0.01f, SlotNorth, -69.893f, 3.00f, 81.63f);
        SiteKit.Face(geometry, "slot-ceiling", Concrete, -73.88f, 3.00f, SlotSouth, -69.893f, 3.05f, SlotNorth);
        SiteKit.Face(geometry, "slot-end", Concrete, -73.899994f, SlabBottom, SlotSouth, -73.88f, 3.00f, SlotNorth);

        SiteKit.Block(geometry, "false-wall-block", -74.00f, 0.72f, FalseFace, -69.893f, 3.55f, SlotSouth);
        SiteKit.Block(geometry, "false-wall-east-block", -68.393f, 0.72f, FalseFace, -67.79f, 3.55f, 80.94f);
        SiteKit.Block(geometry, "slot-north-block", -74.00f, 0.72f + 0.05f, SlotNorth, -69.893f, 3.55f, RoomSouth);
        SiteKit.Block(geometry, "slot-roof-block", -74.00f, 3.00f, SlotSouth, -69.893f, 3.55f, SlotNorth);
        SiteKit.Block(geometry, "slot-end-block", -74.00f, SlabBottom, SlotSouth, -73.88f, 3.00f, SlotNorth);
    }

    /// <summary>
    /// The trim around the gap's west side at x −69.893; the casing head sits between DoorTop 2.72
    /// and 2.80.
    /// </summary>
    internal static void Jamb(CopyDefinition geometry)
    {
        SiteKit.Face(geometry, "gap-jamb-west-south", Trim, -69.893f, 0.726f, FalseFace, -69.853004f, 2.80f, 80.76f);
        SiteKit.Face(geometry, "gap-jamb-west-north", Trim, -69.893f, 0.726f, 81.57f, -69.853004f, 2.80f, RoomSouth);
        SiteKit.Face(geometry, "gap-jamb-west-casing-head", Trim,
            -69.893f, DoorTop, FalseFace, -69.853004f, 2.80f, RoomSouth);
        SiteKit.Face(geometry, "gap-jamb-west-head", Wallpaper,
            -69.893f, 2.80f, FalseFace, -69.873f, 3.00f, RoomSouth);
        SiteKit.Face(geometry, "slot-head-lining", Concrete,
            -69.903f, 2.78f, SlotSouth, -69.893f, 3.00f, SlotNorth);
        SiteKit.Face(geometry, "gap-trim-annex-west", Trim,
            -69.952995f, 0.72f, 80.68f, -69.893f, 3.00f, FalseFace);
    }

    internal static CopyDefinition Carve(CopyDefinition carve)
    {
        // Marks the copy as an obstacle and adds two tiny faces near opposite corners of the
        // annex. Returns the same instance it was given.
        carve.Obstacle = true;
        SiteKit.Face(carve, "carve-south-west", Concrete, -74.079994f, 0.17f, 75.74999f, -74.07f, 0.18f, 75.759995f);
        SiteKit.Face(carve, "carve-north-east", Concrete,
            -68.000000f, SlabBottom, 80.39f, -67.99f, 0.43f, CarveNorth);
        return carve;
    }

    internal static void Navigation(WorldStateDefinition state, float westOut, float east)
    {
        // The caller supplies westOut and east; the volume reaches south to z 74.00 and runs from
        // 0.2 below the cellar floor up to 2.5.
        state.NavigationBounds = SiteKit.BoundsOf(westOut - 0.02f, CellarFloor - 0.2f, 74.00f, east, 2.5f, RoomNorth);
        state.NavigationExistingFloor.Add(SiteKit.BoundsOf(
            westOut - 0.02f, 0.52000004f, 81.700005f, east, 2.22f, RoomNorth));
    }

    /// <summary>
    /// Both boxes span z 80.40–80.94 around the false wall. The x range between them, −69.893 to
    /// −68.393, is left out.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<Bounds> KeepClear =
    [
        SiteKit.BoundsOf(-73.89f, 0.72f, 80.40f, -69.893f, 3.52f, 80.94f),
        SiteKit.BoundsOf(-68.393f, 0.72f, 80.40f, -67.893f, 3.52f, 80.94f)
    ];

    /// <summary>
    /// The spot kept for the hired hand in the annex; also one of the navigation probes.
    /// </summary>
    internal static readonly Vector3 StaffPlace = new(-70.60f, CellarFloor, 76.6f);

    internal static void Probes(WorldStateDefinition state)
    {
        // One probe stands on the landing; the others stand on the cellar floor, from the annex
        // through the arch into the room.
        state.NavigationProbes.Add(new Vector3(-73.45f, LandingY, 81.15f));
        state.NavigationProbes.Add(new Vector3(-73.45f, CellarFloor, 79.40f));
        state.NavigationProbes.Add(new Vector3(-71.00f, CellarFloor, 78.00f));
        state.NavigationProbes.Add(StaffPlace);
        state.NavigationProbes.Add(new Vector3(-69.00f, CellarFloor, 81.20f));
        state.NavigationProbes.Add(new Vector3(-71.00f, CellarFloor, 84.00f));
    }
}
