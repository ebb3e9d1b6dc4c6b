/*
 * Builds the MapExpansions definition for a glazed sunroom on the Bungalow's west side as three
 * world states, made by BuildState for stages 0, 1 and 2. Every state repeats the same ground work
 * and the concrete slab. Stage 1 adds unglazed frames, gables, trims, the door frame, wall
 * collisions and navigation data. Stage 2 adds glass, the door leaf, roof collision, the property
 * extension, a switch and lamps. Most geometry is boxes added through Face, Block and Solid to one
 * shared copy of the porch beam, while frames, door, rails, trims and lamps are separate copies
 * placed by Tilted. Register submits the definition once and then initialises BungalowDoors.
 */
using System.Collections.Generic;
using System.Linq;
using MapExpansions;
using UnityEngine;
namespace Based.Content.Bungalow;

/// <summary>Adds a glazed sunroom to the Bungalow, built in stages.</summary>
public static class BungalowSunroom
{
    /// <summary>Id of the property extension the finished sunroom adds.</summary>
    public const string ExtensionId = "bungalow-sunroom";

    /// <summary>Slab only.</summary>
    public const string BaseState = "base";

    /// <summary>Frames standing.</summary>
    public const string FrameState = "glass";

    // The Bungalow; every anchor derives from this.
    private const string Property = "@Properties/Bungalow";
    /// <summary>
    /// Template for the shell, rail, lip and trim copies; its colliders are excluded wherever it is
    /// copied here.
    /// </summary>
    private const string Anchor = "@Properties/Bungalow/bungalow/PorchBeam";
    /// <summary>
    /// Yaw in degrees for placing copies in the property frame; Tilted folds it into each copy's
    /// tilt.
    /// </summary>
    private const float PropertyYaw = 90f;

    // The frame copied for walls and roof, and its glass.
    private const string RayFrame = "Map/Hyland Point/Region_Downtown/RE Office/RE office/Frame";
    /// <summary>
    /// Child of the frame template that is left out when a frame is copied unglazed; roof frames
    /// always leave it out and get their own pane instead.
    /// </summary>
    private const string RayGlass = "Glass.001";
    /// <summary>
    /// Unscaled size of the frame template; the three scales below are derived from it so that
    /// frames fit the room exactly.
    /// </summary>
    private const float FrameWidth = 7f;
    private const float FrameHeight = 4f;
    private const float FrameDepth = 0.1f;

    private const string Concrete = "concrete_grey2";
    private const string Glass = "window_glass_material";
    private const string Metal = "metal light black";

    // Room and slab extents.
    private const float Floor = -3.7f;
    private const float SlabBottom = -4.15f;
    private const float West = -183.05f;
    /// <summary>
    /// X of the house wall, which is the room's east side and the roof's high edge.
    /// </summary>
    private const float House = -176.17f;
    private const float South = 109.30f;
    private const float North = 121.40f;
    private const float SlabWest = -183.15f;
    private const float SlabEast = -176.40f;
    private const float SlabSouth = 109.2f;
    private const float SlabNorth = 121.5f;
    /// <summary>
    /// Height of the roof's top surface at the house wall; RoofSlope is solved so that this holds.
    /// </summary>
    private const float RoofAtHouse = -0.85f;

    /// <summary>
    /// Property grid and tile ranges claimed by the finished extension: 24 columns by 13 rows, 312
    /// tiles.
    /// </summary>
    private const int GridIndex = 1;
    private const int TileXMin = -12;
    private const int TileXMax = 11;
    private const int TileYMin = -14;
    private const int TileYMax = -2;

    // The west door is a copy of the house's own sliding door and its frame.
    private const string HouseDoor = "@Properties/Bungalow/bungalow/Sliding Glass Door";
    private const string HouseDoorFrame = "@Properties/Bungalow/bungalow/DoorFrame";
    /// <summary>
    /// X of the house's own sliding door; the door copies are shifted 7 m west from this plane, to
    /// -183.08.
    /// </summary>
    private const float HouseDoorPlane = -176.08f;
    private const float DoorSouth = 110.25f;
    private const float DoorNorth = 112.55f;
    private const float DoorTop = Floor + 2.2f;
    /// <summary>
    /// Split of the copied door: stage 2 blocks DoorSouth to here as the fixed leaf, leaving 111.4
    /// to 112.55 open. Path gravel and two navigation probes use the same z.
    /// </summary>
    private const float HouseDoorLeafSouth = 111.4f;
    internal const float DoorOut = 0.03f;
    private const float SideLight = FramesSouth - DoorNorth;
    private const float StepDepth = 0.4f;
    private const float StepTop = Floor - 0.14f;

    // Two frames on the west wall north of the door, two on each end wall.
    private const float FramesSouth = 113.5f;
    /// <summary>
    /// West frames: two bays fill 113.5 to 121.4, so 7.9 / 2 / 7 ≈ 0.564, making each bay 3.95 m
    /// wide and 2.26 m tall.
    /// </summary>
    private const float WestScale = (North - FramesSouth) / 2f / FrameWidth;
    /// <summary>
    /// End frames: two bays span the 6.88 m room width, so 6.88 / 2 / 7 ≈ 0.491. They stand 1.97 m
    /// tall, and gables fill the space above them.
    /// </summary>
    private const float EndScale = (House - West) / 2f / FrameWidth;
    /// <summary>
    /// Roof frames: three lie along their height across the 12.1 m depth, so 12.1 / 3 / 4 ≈ 1.008,
    /// and each is about 7.06 m long down the slope.
    /// </summary>
    private const float RoofScale = (North - South) / 3f / FrameHeight;

    private const int PanesPerFrame = 6;

    // Lamps hang under the roof at the middle of the roof frames.
    private const string HouseLamp = "@Properties/Bungalow/bungalow/FluroBar";
    /// <summary>
    /// Half a roof frame's length west of the house: -176.17 - 3.53 ≈ -179.70.
    /// </summary>
    private const float LampMullionX = House - FrameWidth * RoofScale * 0.5f;

    /// <summary>
    /// Rise per metre eastward of the roof's mid-plane, from the west frames' top plus half the
    /// depth up to RoofAtHouse less half the depth, over 6.88 m: (-0.900 - -1.392) / 6.88 ≈ 0.0715.
    /// At West this puts the underside at -1.443, which is exactly the west frames' top.
    /// </summary>
    private static float RoofSlope => (RoofAtHouse - RoofDepth * 0.5f - (Floor + FrameHeight * WestScale + RoofDepth * 0.5f)) / (House - West);
    /// <summary>
    /// Roof thickness, the frame depth scaled with the roof frames: about 0.101 m.
    /// </summary>
    private static float RoofDepth => FrameDepth * RoofScale;

    /// <summary>Height of the roof plane's middle at <paramref name="x"/>.</summary>
    private static float RoofMid(float x) => RoofAtHouse - RoofDepth * 0.5f - (House - x) * RoofSlope;

    /// <summary>Height of the roof's underside, for things set to clear it.</summary>
    private static float RoofUnderside(float x) => RoofMid(x) - RoofDepth * 0.5f;

    /// <summary>The slope about the wall's own depth, then the frame laid flat and turned to the wall.</summary>
    private static Quaternion RoofTurn() => Quaternion.Euler(0f, 0f, Mathf.Atan(RoofSlope) * Mathf.Rad2Deg) * Quaternion.Euler(PropertyYaw, 0f, 0f) * Quaternion.Euler(0f, PropertyYaw, 0f);

    /// <summary>
    /// Centre of the roof frame at depth z. It lies half the frame's sloped length back from the
    /// house wall, projected flat by the slope's cosine, at the mid-plane height there, about x
    /// -179.69.
    /// </summary>
    private static Vector3 RoofCentre(float z)
    {
        float half = FrameWidth * RoofScale * 0.5f;
        float x = House - half * Mathf.Cos(Mathf.Atan(RoofSlope));
        return new Vector3(x, RoofMid(x), z);
    }
    /// <summary>
    /// Origin of the property frame; Tilted and the switch copy measure their template points from
    /// it.
    /// </summary>
    private static readonly Vector3 PropertyPivot = new Vector3(-170f, -4f, 115.5f);
    /// <summary>
    /// Point of the frame template that Tilted places on each frame's centre.
    /// </summary>
    private static readonly Vector3 FramePivot = new Vector3(86.15f, 2.1f, -15.1f);
    /// <summary>
    /// Ground x and z of the three trees removed in every state, with ids pine-0 to pine-2.
    /// </summary>
    private static readonly Vector2[] Pines =
    {
        new Vector2(-178.56f, 117.62f),
        new Vector2(-182.53f, 118.09f),
        new Vector2(-185.3f, 112.64f),
    };

    /// <summary>
    /// Point of the house lamp that is placed just under the roof in each lamp copy.
    /// </summary>
    private static readonly Vector3 HouseLampTop = new Vector3(-173f, -0.95f, 112.35f);
    private static readonly float[] LampZ = { 112.35f, 118.5f };

    /// <summary>Where the outdoor table is moved to.</summary>
    private static readonly Vector3 TableAt = new Vector3(-185.63f, -4f, 114.43f);

    /// <summary>
    /// Id of the switch copy; the lamps link to it as "copy:" followed by this id.
    /// </summary>
    public const string SwitchId = "sunroom-switch";
    private const string HouseSwitch = "@Properties/Bungalow/bungalow/ModularSwitch";
    /// <summary>
    /// Position of the house switch; its offset from PropertyPivot is subtracted to place the copy
    /// at SwitchAt.
    /// </summary>
    private static readonly Vector3 HouseSwitchAt = new Vector3(-170f, -2.5f, 114.6f);
    /// <summary>Where the copied switch sits on the house wall inside the sunroom.</summary>
    public static readonly Vector3 SwitchAt = new Vector3(-176.15f, -2.5f, 112.8f);

    /// <summary>
    /// Set only after a successful registration, so a failed attempt can be retried.
    /// </summary>
    private static bool _registered;

    // The house wall inside the sunroom, in sections around the switch and the window.
    private const float WallBottom = -3.65f;
    private const float WallTop = -0.9f;

    private const float CornerSouth = 109.4f;
    private const float SwitchNorth = 112.95f;
    /// <summary>
    /// The section from SwitchNorth to TapNorth starts at TapTop instead of WallBottom, so the wall
    /// below -3 there gets no surface.
    /// </summary>
    private const float TapNorth = 113.4f;
    private const float TapTop = -3f;

    private const float WindowSouth = 117.65f;
    private const float WindowNorth = 119.13f;
    /// <summary>
    /// Bottom of the window; the sill section stops 0.05 m below it, at -2.49.
    /// </summary>
    private const float WindowBottom = -2.44f;

    /// <summary>
    /// Thickness of the rails hung under the roof along each gable.
    /// </summary>
    private const float GableRail = 0.06f;

    /// <summary>
    /// After the first success, later calls return at once. A false result from MapExpansions
    /// throws before _registered is set. BungalowDoors.Init runs only after registration has
    /// succeeded.
    /// </summary>
    public static void Register()
    {
        if (_registered) return;
        if (!MapExpansionsApi.Register(Create()))
            throw new System.InvalidOperationException(
                "Based could not register the Bungalow sunroom; inspect the MapExpansions validation errors.");
        BungalowDoors.Init();
        _registered = true;
    }

    /// <summary>
    /// The stage numbers passed to BuildState select the content: 0 is the slab, 1 the frames, 2
    /// the glazed and finished room.
    /// </summary>
    public static ExpansionDefinition Create()
    {
        var definition = new ExpansionDefinition
        {
            Id = "based_bungalow_sunroom",
            DisplayName = "Bungalow sunroom",
            Version = "1.0.0",
            Source = null,
            WorldStates = { BuildState(BaseState, 0), BuildState(FrameState, 1), BuildState("complete", 2) },
        };
        return definition;
    }

    /// <summary>
    /// Builds one state from scratch. States do not inherit from each other, so content shared by
    /// several stages is added again under each stage test.
    /// </summary>
    private static WorldStateDefinition BuildState(string id, int stage)
    {
        var state = new WorldStateDefinition { Id = id };
        for (int i = 0; i < Pines.Length; i++) MapTrees.Remove(state, "pine-" + i, Pines[i].x, Pines[i].y);

        // The outdoor set moves about 4.12 m west; the ground rules below use TableAt as its new
        // spot.
        state.Moves.Add(new ObjectMoveDefinition
        {
            Id = "table",
            Path = "@Properties/Bungalow/Round Outdoor Set",
            Offset = new Vector3(-4.12f, 0f, 0.08f),
        });
        // Gravel under the table at its new spot.
        var tableGround = BoundsOf(TableAt.x - 1.75f, -20f, TableAt.z - 1.5f, TableAt.x + 1.75f, 20f, TableAt.z + 1.5f);
        // Each rule area runs from y -20 to 20, so only x and z limit it.
        state.Rules.Add(new ObjectRule
        {
            Id = "table-gravel",
            Name = "",
            Side = default,
            Effect = ObjectEffect.Paint,
            PaintLayer = "Terrain_Gravel",
            PaintStrength = 1f,
            Area = tableGround,
        });
        // Plants cleared along the path from the west door.
        state.Rules.Add(new ObjectRule
        {
            Id = "seating-path",
            Name = "",
            Side = default,
            Effect = ObjectEffect.DeletePlants,
            Area = BoundsOf(-184.95f, -20f, 111.0f, -183.45f, 20f, 113.0f),
        });
        // Gravel laid 1 m wide along three points, starting at the door's leaf split outside the
        // west wall and running north-west.
        var pathGravel = new ObjectRule
        {
            Id = "seating-path-gravel",
            Name = "",
            Side = default,
            Effect = ObjectEffect.Paint,
            PaintLayer = "Terrain_Gravel",
            PaintStrength = 1f,
            PaintWidth = 1f,
        };
        pathGravel.PaintPath.AddRange(new[]
        {
            new Vector2(-183.45f, HouseDoorLeafSouth),
            new Vector2(-184f, 112.15f),
            new Vector2(-184.55f, 113.05f),
        });
        state.Rules.Add(pathGravel);
        // Slightly smaller than the gravel patch: 2.9 by 2.5 m against 3.5 by 3 m.
        var tableGrassStrip = BoundsOf(TableAt.x - 1.45f, -20f, TableAt.z - 1.25f, TableAt.x + 1.45f, 20f, TableAt.z + 1.25f);
        state.Rules.Add(new ObjectRule
        {
            Id = "table-grass",
            Name = "",
            Side = default,
            Effect = ObjectEffect.DeletePlants,
            Area = tableGrassStrip,
        });

        // Site props differ by stage: stage 0 places a kit outside to the west, stage 1 one
        // inside, and stage 2 has none.
        if (stage == 0)
        {
            BungalowSiteProps.WestKit(state, "sunroom-kit", 8, 101);
        }
        else if (stage == 1)
        {
            BungalowSiteProps.InsideKit(state, "sunroom-kit", 4, 102);
        }

        var grassArea = new Bounds();
        grassArea.SetMinMax(new Vector3(-183.45f, -20f, 108.9f), new Vector3(House, 20f, 121.8f));
        state.Rules.Add(new ObjectRule { Id = "grass", Name = "", Side = default, Effect = ObjectEffect.DeletePlants, Area = grassArea });

        // Shared copy of the porch beam that carries most of the room's boxes. Its own mesh and
        // colliders are left out, and it joins the state's copies only at the end, after every
        // Face and Block on it.
        var geometry = new CopyDefinition
        {
            Id = "sunroom-shell",
            Template = Anchor, Frame = Property, OwnMesh = false, Obstacle = false,
            Exclude = { "Colliders" },
            At = new LocalPoint(PropertyPivot, PropertyYaw),
        };
        Solid(geometry, "slab", Concrete, SlabWest, SlabBottom, SlabSouth, SlabEast, Floor, SlabNorth);
        // Thin face that closes the 0.23 m between the slab's east edge and the house wall at
        // floor level.
        Face(geometry, "slab-to-house", Concrete, SlabEast, Floor - 0.05f, SlabSouth, House - 0.01f, Floor, SlabNorth);
        if (stage >= 1)
        {
            // Only the finished stage gets glass; stage 1 shows bare frames.
            var glazed = stage == 2;
            float frameHeight = FrameHeight * WestScale;
            float endHeight = FrameHeight * EndScale;

            // West frames, north of the door.
            for (int bay = 0; bay < 2; bay++)
            {
                float bayDepth = FrameWidth * WestScale;
                float bayZ = FramesSouth + bayDepth * bay;
                // West frames are always copied without their own glass; in stage 2 a separate
                // glass face fills each bay. Bay 0 spans 113.5 to 117.45 and bay 1 spans 117.45 to
                // 121.4.
                AddFrame(state, "west-" + bay, new Vector3(West, Floor + frameHeight * 0.5f, bayZ + bayDepth * 0.5f), Quaternion.identity, WestScale, false);
                if (glazed) Face(geometry, "west-" + bay + "-pane", Glass, West - 0.01f, Floor, bayZ, West + 0.01f, Floor + frameHeight, bayZ + bayDepth);
            }

            // Roof frames: laid in the roof plane, three across its depth.
            for (int k = 0; k < 3; k++)
            {
                // Bay centres lie at one sixth, one half and five sixths of the depth: 111.32,
                // 115.35 and 119.38.
                float z = South + (North - South) / 3f * (k + 0.5f);
                CopyDefinition frame = Tilted("roof-" + k, RayFrame, FramePivot, RoofCentre(z), RoofTurn(), RoofScale);
                frame.Exclude.Add(RayGlass);
                // The pane's box uses the same coordinates as FramePivot rather than the room's,
                // so it moves with this tilted, scaled copy.
                if (glazed) Face(frame, "pane", Glass, 86.14f, 0.15f, -18.6f, 86.16f, 4.05f, -11.6f);
                state.Copies.Add(frame);
            }

            // West door: side lights either side, a transom over it and a step outside.
            float wallTop = Floor + frameHeight;
            // Side lights fill the 0.95 m on each side of the door, South to DoorSouth and
            // DoorNorth to FramesSouth, up to the west frames' top.
            SideLightOf(geometry, "west-light-south", South, DoorSouth, wallTop, glazed);
            SideLightOf(geometry, "west-light-north", DoorNorth, FramesSouth, wallTop, glazed);
            Face(geometry, "west-transom", Metal, -183.1f, DoorTop, DoorSouth, -183f, wallTop, DoorNorth);
            // Step 0.4 m deep outside the slab's west edge, from the slab's bottom up to StepTop.
            Solid(geometry, "west-step", Concrete, SlabWest - StepDepth, SlabBottom, 110.15f, SlabWest, StepTop, 112.65f);
            var doorOffset = new Vector3(-7f, 0f, 0f);
            var doorSource = new Vector3(HouseDoorPlane, Floor, DoorSouth);
            // The door frame appears from stage 1; the leaf and its fixed-half collision come only
            // with the glass.
            state.Copies.Add(Tilted("west-door-frame", HouseDoorFrame, doorSource, new Vector3(-183.08f, Floor, DoorSouth), Quaternion.identity, 1f));
            if (glazed)
            {
                state.Copies.Add(Tilted("west-door", HouseDoor, doorSource, doorSource + doorOffset, Quaternion.identity, 1f));
                // Collision over the door's fixed half up to the door top. Without it the stage 2
                // doorway would be open across its whole width.
                Block(geometry, "west-door-fixed", -183.1f, Floor, DoorSouth, -183f, DoorTop, HouseDoorLeafSouth);
            }

            // End frames, two on each of the south and north walls.
            for (int bay = 0; bay < 2; bay++)
            {
                // Bay centres lie at a quarter and three quarters of the width: -181.33 and
                // -177.89.
                float x = West + (House - West) / 2f * (bay + 0.5f);
                var turn = Quaternion.Euler(0f, PropertyYaw, 0f);
                // Unlike the west and roof frames, the end frames keep the template glass in stage
                // 2.
                AddFrame(state, "south-" + bay, new Vector3(x, Floor + endHeight * 0.5f, South), turn, EndScale, glazed);
                AddFrame(state, "north-" + bay, new Vector3(x, Floor + endHeight * 0.5f, North), turn, EndScale, glazed);
            }
            Gable(geometry, "south", South, Floor + endHeight, glazed);
            Gable(geometry, "north", North, Floor + endHeight, glazed);
            state.Copies.Add(GableRails());
            Flashing(state, geometry);
            state.Copies.Add(RoofTrims());

            // Wall collisions rise to the west frames' top, which is higher than the end frames.
            // They leave the doorway from DoorSouth to DoorNorth open below DoorTop.
            Block(geometry, "west-wall-south", -183.1f, Floor, 109.25f, -183f, Floor + frameHeight, DoorSouth);
            Block(geometry, "west-wall-north", -183.1f, Floor, DoorNorth, -183f, Floor + frameHeight, 121.45f);
            Block(geometry, "west-wall-transom", -183.1f, DoorTop, DoorSouth, -183f, Floor + frameHeight, DoorNorth);
            Block(geometry, "south-wall", West, Floor, 109.25f, House, Floor + frameHeight, 109.35f);
            Block(geometry, "north-wall", West, Floor, 121.35f, House, Floor + frameHeight, 121.45f);
        }

        if (stage == 2)
        {
            // Roof collision in seven strips following the slope.
            float strip = (House - West) / 7f;
            // Each strip is 0.98 m wide and 0.1 m thick, with its top at the underside where the
            // strip begins. The roof rises to the east, so the box stays under it across the
            // strip; strip 0 spans -1.543 to -1.443.
            for (int k = 0; k < 7; k++)
            {
                float x = West + k * strip;
                float underside = RoofUnderside(x);
                Block(geometry, "roof-" + k, x, underside - FrameDepth, South, x + strip, underside, North);
            }
            var extension = new PropertyExtensionDefinition { Id = ExtensionId, PropertyCode = "bungalow", GridIndex = GridIndex };
            for (int x = TileXMin; x <= TileXMax; x++)
                for (int y = TileYMin; y <= TileYMax; y++)
                    extension.Tiles.Add(new GridCoordinate(x, y));
            // Room volume counted as the extension, from just below the floor to -0.7, above the
            // roof's high edge.
            extension.Bounds.Add(BoundsOf(West, -4f, South, House, -0.7f, North));
            HouseWallSurfaces(extension);
            state.PropertyExtensions.Add(extension);
        }

        if (stage >= 1)
        {
            // Navigation area, agent types and probes are set from stage 1 on, which is also when
            // the wall collisions first exist.
            state.NavigationBounds = BoundsOf(-183.25f, -4f, 109.1f, -174.4f, -1f, 121.6f);
            state.NavigationAgents.AddRange(new[] { "Humanoid", "Ignore Costs", "Employee" });
            // Floor patch just east of the house wall, across the span of the house door.
            state.NavigationExistingFloor.Add(BoundsOf(-176f, -3.9f, 110.4f, -174.6f, -3.6f, 112.4f));
            // Probes on each side of the house door at the leaf split, followed by probes at three
            // of the room's corners.
            state.NavigationProbes.Add(new Vector3(-175.3f, Floor, HouseDoorLeafSouth));
            state.NavigationProbes.Add(new Vector3(-176.9f, Floor, HouseDoorLeafSouth));
            state.NavigationProbes.Add(new Vector3(-182.5f, Floor, 109.8f));
            state.NavigationProbes.Add(new Vector3(-182.5f, Floor, 121.1f));
            state.NavigationProbes.Add(new Vector3(-177.0f, Floor, 121.1f));
        }

        if (stage == 2)
        {
            // Subtracting the house switch's offset (0, 1.5, -0.9) from SwitchAt gives At
            // (-176.15, -4, 113.7). Unlike the Tilted copies, this copy is not visual-only.
            var outlet = new CopyDefinition
            {
                Id = SwitchId,
                Template = HouseSwitch, Frame = Property,
                At = new LocalPoint(SwitchAt - (HouseSwitchAt - PropertyPivot), PropertyYaw),
                IndependentMesh = true, VisualOnly = false,
                Obstacle = false,
            };
            state.Copies.Add(outlet);
            var lampSlab = Quaternion.Euler(0f, 0f, Mathf.Atan(RoofSlope) * Mathf.Rad2Deg);
            for (int k = 0; k < LampZ.Length; k++)
            {
                // Each lamp sits at LampMullionX, 2 mm under the roof, at y ≈ -1.205.
                var copy = Tilted("sunroom-lamp-" + k, HouseLamp, HouseLampTop, new Vector3(LampMullionX, RoofUnderside(LampMullionX) - 0.002f, LampZ[k]), lampSlab, 1f);
                copy.LightsOn = true;
                copy.LightSwitch = "copy:" + outlet.Id;
                state.Copies.Add(copy);
            }
        }

        state.Copies.Add(geometry);
        return state;
    }

    /// <summary>
    /// Five west-facing surfaces on the house wall. Nothing covers 110.2 to 112.95, where the house
    /// door span and the switch at 112.8 fall. The 117.6 to 117.65 and 119.13 to 119.18 seams and
    /// the window above the sill are also left bare.
    /// </summary>
    private static void HouseWallSurfaces(PropertyExtensionDefinition extension)
    {
        WallSurfaces.Add(extension, "sunroom-house-wall-south", PropertySurfaceFace.West, House, CornerSouth, 110.2f, WallBottom, WallTop);
        WallSurfaces.Add(extension, "sunroom-house-wall-tap", PropertySurfaceFace.West, House, SwitchNorth, TapNorth, TapTop, WallTop);
        WallSurfaces.Add(extension, "sunroom-house-wall-middle", PropertySurfaceFace.West, House, TapNorth, 117.6f, WallBottom, WallTop);
        WallSurfaces.Add(extension, "sunroom-house-wall-sill", PropertySurfaceFace.West, House, WindowSouth, WindowNorth, WallBottom, -2.49f);
        WallSurfaces.Add(extension, "sunroom-house-wall-north", PropertySurfaceFace.West, House, 119.18f, 121.35f, WallBottom, WallTop);
    }

    private static void AddFrame(WorldStateDefinition state, string id, Vector3 centre, Quaternion turn, float scale, bool glazed)
    {
        var frame = Tilted(id, RayFrame, FramePivot, centre, turn, scale);
        if (!glazed) frame.Exclude.Add(RayGlass);
        state.Copies.Add(frame);
    }

    /// <summary>Mullions and panes filling an end wall from the frames' top up to the roof.</summary>
    private static void Gable(CopyDefinition geometry, string id, float z, float bottom, bool glazed)
    {
        // Twelve bays of about 0.573 m each. The thirteen mullions include both ends and are
        // clamped so the end ones stay inside the room.
        int segments = 12;
        float step = (House - West) / segments;
        for (int i = 0; i <= segments; i++)
        {
            float x = West + i * step;
            float x0 = Mathf.Max(West, x - 0.02f);
            float x1 = Mathf.Min(House, x + 0.02f);
            // Mullions stop just under the roof: the west end one 5 mm below it, the rest 2 mm.
            float top = RoofUnderside(x0) - (i == 0 ? 0.005f : 0.002f);
            Face(geometry, id + "-mullion-" + i, Metal, x0, bottom, z - 0.03f, x1, top, z + 0.03f);
            // Panes sit between mullions, with none after the last. Each pane's flat top is taken
            // at its west edge, where the rising roof is lowest, which keeps the pane under the
            // roof.
            if (glazed && i != segments)
                Face(geometry, id + "-pane-" + i, Glass, x + 0.02f, bottom, z - 0.01f, x + step - 0.02f, RoofUnderside(x + 0.02f) - 0.002f, z + 0.01f);
        }
    }

    private static CopyDefinition GableRails()
    {
        // Origin at the roof underside on the house wall at the south end. Source equals target,
        // so the copy turns about this point.
        var origin = new Vector3(House, RoofUnderside(House), South);
        var slope = Quaternion.Euler(0f, 0f, Mathf.Atan(RoofSlope) * Mathf.Rad2Deg);
        var copy = Tilted("gable-rails", Anchor, origin, origin, slope, 1f);
        copy.OwnMesh = false;
        copy.Exclude.Add("Colliders");
        // Slope length of the roof across the room: 6.88 / cos(atan 0.0715) ≈ 6.90 m. The rails
        // are drawn level, running west from House, and the slope tilt lays them under the roof.
        float length = (House - West) / Mathf.Cos(Mathf.Atan(RoofSlope));
        foreach (var (name, z) in new[] { ("south", South), ("north", North) })
            Face(copy, name, Metal, House - length, origin.y - GableRail, z - 0.035f, House, origin.y - 0.002f, z + 0.035f);
        return copy;
    }

    private static void Flashing(WorldStateDefinition state, CopyDefinition geometry)
    {
        // Level upstand on the house wall around RoofAtHouse, from -0.87 to -0.705.
        Face(geometry, "flashing-upstand", Metal, -176.2f, -0.87f, 109.28f, -176.165f, -0.705f, 121.42f);
        var origin = new Vector3(House, RoofAtHouse, South);
        var slope = Quaternion.Euler(0f, 0f, Mathf.Atan(RoofSlope) * Mathf.Rad2Deg);
        var lip = Tilted("flashing-lip", Anchor, origin, origin, slope, 1f);
        lip.OwnMesh = false;
        lip.Exclude.Add("Colliders");
        // Lip drawn level about 0.3 m west from the house, just above the roof top, then tilted
        // with the slope about the origin.
        Face(lip, "lip", Metal, -176.47f, origin.y + 0.003f, 109.275f, -176.168f, origin.y + 0.013f, 121.425f);
        state.Copies.Add(lip);
    }

    private static CopyDefinition RoofTrims()
    {
        var origin = new Vector3(House, RoofAtHouse, South);
        var slope = Quaternion.Euler(0f, 0f, Mathf.Atan(RoofSlope) * Mathf.Rad2Deg);
        var trims = Tilted("roof-trims", Anchor, origin, origin, slope, 1f);
        trims.OwnMesh = false;
        trims.Exclude.Add("Colliders");
        float top = origin.y;
        float bottom = top - RoofDepth;
        // West end of the roof frames measured along the slope, -176.17 - 7.06 ≈ -183.23, which
        // matches the half-length RoofCentre uses.
        float westEdge = House - FrameWidth * RoofScale;
        Face(trims, "trim-south", Metal, westEdge - 0.035f, bottom - 0.03f, 109.26f, -176.172f, top + 0.004f, 109.302f);
        Face(trims, "trim-north", Metal, westEdge - 0.035f, bottom - 0.03f, 121.398f, -176.172f, top + 0.004f, 121.44f);
        Face(trims, "trim-west", Metal, westEdge - 0.03f, bottom - 0.025f, 109.265f, westEdge + 0.002f, top + 0.007f, 121.435f);
        return trims;
    }

    /// <summary>A framed light in the west wall between <paramref name="z0"/> and <paramref name="z1"/>.</summary>
    private static void SideLightOf(CopyDefinition geometry, string id, float z0, float z1, float top, bool glazed)
    {
        // Mid-height rail; with the wall top at -1.443 it sits at about -2.571.
        float rail = Floor + (top - Floor) * 0.5f;
        Face(geometry, id + "-edge-0", Metal, -183.08f, Floor, z0, -183.02f, top, z0 + 0.04f);
        Face(geometry, id + "-edge-1", Metal, -183.08f, Floor, z1 - 0.04f, -183.02f, top, z1);
        // The sill sits just above Floor; the sill, rail and head stay 0.04 m inside each edge
        // post.
        Face(geometry, id + "-sill", Metal, -183.08f, -3.697f, z0 + 0.04f, -183.02f, -3.66f, z1 - 0.04f);
        Face(geometry, id + "-rail", Metal, -183.08f, rail - 0.02f, z0 + 0.04f, -183.02f, rail + 0.02f, z1 - 0.04f);
        Face(geometry, id + "-head", Metal, -183.08f, top - 0.04f, z0 + 0.04f, -183.02f, top - 0.003f, z1 - 0.04f);
        if (glazed)
            Face(geometry, id + "-pane", Glass, -183.06f, -3.69f, z0 + 0.01f, -183.04f, top - 0.01f, z1 - 0.01f);
    }

    /// <summary>A visual copy of <paramref name="template"/>, turned and scaled so that <paramref name="source"/> lands on <paramref name="target"/>.</summary>
    private static CopyDefinition Tilted(string id, string template, Vector3 source, Vector3 target, Quaternion turn, float scale)
    {
        // Yaw is applied first and then turn, so At's own yaw is 0. The offset of source from
        // PropertyPivot is turned and scaled, then subtracted from target.
        var tilt = turn * Quaternion.Euler(0f, PropertyYaw, 0f);
        return new CopyDefinition
        {
            Id = id,
            Template = template,
            Frame = Property,
            At = new LocalPoint(target - turn * (source - PropertyPivot) * scale, 0f),
            Tilt = tilt.eulerAngles,
            Scale = scale,
            IndependentMesh = true,
            VisualOnly = true,
            Obstacle = false,
        };
    }

    /// <summary>
    /// Adds a visible box and a collision box with the same extent, with ids id and id-collision.
    /// </summary>
    private static void Solid(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        Face(copy, id, material, x1, y1, z1, x2, y2, z2);
        Block(copy, id + "-collision", x1, y1, z1, x2, y2, z2);
    }

    private static void Block(CopyDefinition copy, string id, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Collision, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
    }

    private static void Face(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Visual, Material = material, TileMetres = 1f, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
    }

    /// <summary>
    /// Builds Bounds from a minimum corner and a maximum corner, so callers pass the lower value
    /// first on each axis.
    /// </summary>
    private static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        var bounds = default(Bounds);
        bounds.SetMinMax(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));
        return bounds;
    }
}
