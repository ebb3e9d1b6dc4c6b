/*
 * Defines the Bungalow's upper storey as a MapExpansions expansion with six construction stages,
 * each a world state that BuildState assembles for a level from 1 to 6. Every stage hides or
 * destroys parts of the ground-storey house, moves the idle point, and fills one box-carrier copy
 * with visible faces and collision blocks. Other pieces depend on the level: site edges at 1 and
 * 2, the stud frame at 2, the raised house shell with terrace and trim from 3, rafters at 4,
 * switches and lamps from 5, and the property grids and navigation at 6. Copy and Tilted place
 * copies about PropertyPivot, so a chosen source point lands on a chosen target. Register builds
 * and submits the expansion once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapExpansions;
using UnityEngine;

namespace Based.Content.Bungalow
{
    /// <summary>Builds the Bungalow's second storey and its separate construction states.</summary>
    public static class BungalowStorey
    {
        /// <summary>The floor and the unfinished site guard.</summary>
        public const string FloorState = "floor";
        /// <summary>The wall frame.</summary>
        public const string FrameState = "frame";
        /// <summary>The completed walls.</summary>
        public const string WallsState = "walls";
        /// <summary>The roof rafters.</summary>
        public const string RaftersState = "rafters";
        /// <summary>The roof.</summary>
        public const string RoofState = "roof";

        /// <summary>The height of the upper storey above the Bungalow's lower floor.</summary>
        public const float Lift = 3f;

        /// <summary>The Bungalow's property root; every copy is framed under it.</summary>
        const string Property = "@Properties/Bungalow";
        /// <summary>
        /// House is the Bungalow's own house object; Anchor names its porch beam, which serves as
        /// the template for copies that only carry boxes.
        /// </summary>
        const string House = Property + "/bungalow";
        const string Anchor = House + "/PorchBeam";
        /// <summary>
        /// Added to every Copy yaw and composed into every Tilted turn, so placements are given as
        /// if the property were unrotated.
        /// </summary>
        const float PropertyYaw = 90f;
        const string Boards = "wood planks medium brown mat";
        const string Metal = "metal_darkgrey_mat";
        const string Timber = "wood brown";
        const string Concrete = "concrete_grey2";

        /// <summary>
        /// Walking height of the upper floor; railing bases, guard blocks, grid origins and most
        /// probes sit on it.
        /// </summary>
        internal const float UpperFloor = -0.65f;
        /// <summary>
        /// The floor boards are 0.045 thick, from BoardsBottom to BoardsTop; the frame's sole
        /// plates start from BoardsTop.
        /// </summary>
        const float BoardsBottom = -0.69f;
        const float BoardsTop = -0.645f;
        /// <summary>
        /// WallCut is the lower edge of the area where outer walls are destroyed; the cladding area
        /// uses the lower CladdingCut.
        /// </summary>
        const float WallCut = -0.7f;
        const float CladdingCut = -1f;

        /// <summary>The ground storey's outer footprint.</summary>
        const float HouseWest = -176.17f, HouseEast = -163.75f, HouseSouth = 109.23f, HouseNorth = 121.63f;
        const float OuterEast = -163.7f;
        /// <summary>
        /// The inner footprint sits 0.12 inside the outer one on the west and south, 0.1 on the
        /// east and 0.08 on the north.
        /// </summary>
        const float InWest = -176.05f, InEast = -163.85f, InSouth = 109.35f, InNorth = 121.55f;
        /// <summary>
        /// Dividing line between the west rooms and the east room, balcony and landing; LandingWest
        /// has the same value.
        /// </summary>
        const float EastWall = -169.85f;
        /// <summary>
        /// Boundary between the south rooms and the north rooms; the balcony's north edge and
        /// several frame walls follow it.
        /// </summary>
        const float NorthRoomSouth = 115.35f;
        const float BalconyEast = -164.35f, BalconySouth = 112.85f, BalconyBottom = -0.85f;
        const float PorchRoofSouth = 112.4f;
        /// <summary>
        /// The stair prefab is copied from another property's scene path and is rotated and scaled
        /// by StairYaw and StairScale.
        /// </summary>
        const string Stair = "@Properties/DocksWarehouse/IndustrialShed/dockshed/Stairs (1)";
        const float StairYaw = -60f;
        const float StairScale = 1.085f;
        /// <summary>
        /// StairRise over StairRun gives the slope used by Nosing, the soffit and the stair rails:
        /// atan2(3.30925, 5.89155) is about 29.3 degrees, and the flight length is about 6.757.
        /// </summary>
        const float StairRise = 3.30925f;
        const float StairRun = 5.89155f;
        const float LandingWest = -169.85f, LandingEast = -168.35f, LandingSouth = 111.35f, LandingNorth = 112.85f;
        /// <summary>
        /// StairFoot lies exactly StairRun east of LandingEast (-162.45845 - -168.35 = 5.89155), so
        /// the flight drops StairRise from the landing to this foot.
        /// </summary>
        const float StairFoot = -162.45845f;
        /// <summary>
        /// Invisible guard blocks rise twice as high as the visible rails.
        /// </summary>
        const float RailHeight = 1.05f, GuardHeight = 2.1f;
        /// <summary>
        /// The west door opening; the frame, the outside boards and the terrace sill all use this
        /// span.
        /// </summary>
        const float DoorPlane = -176.08f, DoorSouth = 110.25f, DoorNorth = 112.55f;
        const float TerraceGridWest = -177.5f, TerraceGridSouth = 109.85f, TerraceGridNorth = 112.85f;
        /// <summary>
        /// The terrace slab extends 0.08 past the terrace grid on its west, south and north sides.
        /// </summary>
        const float TerraceWest = -177.58f, TerraceSouth = 109.77f, TerraceNorth = 112.93f, TerraceEast = -176.2f;
        const float TerraceFrameBottom = -0.8f;

        const string TerraceGridId = "bungalow-storey-terrace";
        const string BalconyGridId = "bungalow-storey-balcony";
        /// <summary>
        /// Each room grid is FloorTiles by FloorTiles; each room in Floors spans 6 m, which is 0.5
        /// m per tile.
        /// </summary>
        const int FloorTiles = 12;
        /// <summary>
        /// Set only after a successful registration, so a failed attempt can be retried.
        /// </summary>
        static bool _registered;

        const float RoofRidgeX = -173.04f, RoofRidgeZ = 118.53f;
        /// <summary>
        /// Rafters fall 0.78 per metre of run from RafterLine; at the full RafterRun of 3.25 a
        /// rafter ends 2.535 lower, at 2.265.
        /// </summary>
        const float RoofPitch = 0.78f;
        const float RafterLine = 4.8f, RafterWidth = 0.06f, RafterDepth = 0.16f, RafterRun = 3.25f;
        const float DoorHead = 1.55f;
        const float WindowSill = 0.55f, WindowHead = 1.5f;
        const float FrameTop = 1.8f;
        const float StudSpacing = 0.6f;
        /// <summary>
        /// All copies are positioned about this point: Copy, Tilted and Timbers measure source
        /// offsets from it.
        /// </summary>
        static readonly Vector3 PropertyPivot = new Vector3(-170f, -4f, 115.5f);
        /// <summary>
        /// The point on the stair prefab that is placed on the landing's east edge.
        /// </summary>
        static readonly Vector3 StairTop = new Vector3(-90.87f, 0.83f, -54.3f);
        static readonly string[] Lamps = { "FluroBar", "FluroBar (1)", "FluroBar (2)" };
        /// <summary>
        /// Pairs each switch copy with indices into Lamps: the west switch drives lamps 0 and 1,
        /// the east switch lamp 2.
        /// </summary>
        static readonly (string copy, string source, int[] lamps)[] Switches =
        {
            ("storey-switch-west", "ModularSwitch", new[] { 0, 1 }), ("storey-switch-east", "ModularSwitch (1)", new[] { 2 })
        };
        /// <summary>
        /// Ids of the stages from the walls onward, in build order.
        /// </summary>
        public static readonly string[] WallStates = { WallsState, RaftersState, RoofState, "complete" };

        /// <summary>
        /// Each room grid's origin sits 0.25 in from its west and north bounds; for the east room,
        /// -169.85 + 0.25 = -169.6 and 121.5 - 0.25 = 121.25.
        /// </summary>
        static readonly (string id, int index, Vector3 origin, float west, float south, float east, float north)[] Floors =
        {
            ("bungalow-storey-east", 0, new Vector3(-169.6f, UpperFloor, 121.25f), -169.85f, 115.5f, -163.85f, 121.5f),
            ("bungalow-storey-south", 1, new Vector3(-175.75f, UpperFloor, 115.1f), -176f, 109.35f, -170f, 115.35f),
            ("bungalow-storey-north", 2, new Vector3(-175.75f, UpperFloor, 121.25f), -176f, 115.5f, -170f, 121.5f)
        };
        /// <summary>The wall surfaces of each upper room, with their face, plane and span.</summary>
        static readonly (string room, string target, MapExpansions.PropertySurfaceFace face, float cross, float start, float end)[] RoomWalls =
        {
            ("bungalow-storey-south", "south-room-west-wall-south", PropertySurfaceFace.East, -176f, 109.4f, 110.2f),
            ("bungalow-storey-south", "south-room-west-wall-north", PropertySurfaceFace.East, -176f, 112.6f, 115.3f),
            ("bungalow-storey-south", "south-room-south-wall", PropertySurfaceFace.North, 109.35f, -175.95f, -170.05f), ("bungalow-storey-south", "south-room-east-wall-south", PropertySurfaceFace.West, -170f, 109.4f, 110.7f),
            ("bungalow-storey-south", "south-room-east-wall-middle", PropertySurfaceFace.West, -170f, 111.95f, 113.15f), ("bungalow-storey-south", "south-room-east-wall-north", PropertySurfaceFace.West, -170f, 114.5f, 115.3f),
            ("bungalow-storey-south", "south-room-north-wall", PropertySurfaceFace.South, 115.35f, -174.2f, -171.8f),
            ("bungalow-storey-north", "north-room-west-wall-south", PropertySurfaceFace.East, -176f, 115.55f, 117.6f), ("bungalow-storey-north", "north-room-west-wall-north", PropertySurfaceFace.East, -176f, 119.18f, 121.45f),
            ("bungalow-storey-north", "north-room-north-wall-west", PropertySurfaceFace.South, 121.5f, -175.95f, -172.43f), ("bungalow-storey-north", "north-room-north-wall-east", PropertySurfaceFace.South, 121.5f, -170.85f, -170.05f),
            ("bungalow-storey-north", "north-room-east-wall-south", PropertySurfaceFace.West, -170f, 115.55f, 117.92f), ("bungalow-storey-north", "north-room-east-wall-north", PropertySurfaceFace.West, -170f, 119.08f, 121.45f),
            ("bungalow-storey-north", "north-room-south-wall", PropertySurfaceFace.North, 115.5f, -174.2f, -171.8f),
            ("bungalow-storey-east", "east-room-west-wall-south", PropertySurfaceFace.East, -169.85f, 115.55f, 117.92f), ("bungalow-storey-east", "east-room-west-wall-north", PropertySurfaceFace.East, -169.85f, 119.08f, 121.45f),
            ("bungalow-storey-east", "east-room-north-wall", PropertySurfaceFace.South, 121.5f, -169.8f, -163.9f), ("bungalow-storey-east", "east-room-east-wall-south", PropertySurfaceFace.West, -163.85f, 115.55f, 117.6f), ("bungalow-storey-east", "east-room-east-wall-north", PropertySurfaceFace.West, -163.85f, 119.4f, 121.45f),
            ("bungalow-storey-east", "east-room-south-wall-west", PropertySurfaceFace.North, 115.5f, -169.8f, -167.79f), ("bungalow-storey-east", "east-room-south-wall-east", PropertySurfaceFace.North, 115.5f, -165.99f, -163.9f)
        };
        /// <summary>Small height steps for each frame wall's plates, so crossing walls do not share a plane.</summary>
        static readonly Dictionary<string, int> PlateLevels = new Dictionary<string, int>
        {
            ["frame-west"] = 0, ["frame-north"] = 1, ["frame-east"] = 2, ["frame-south"] = 3, ["frame-west-room"] = 0,
            ["frame-south-east"] = 4, ["frame-partition"] = 3, ["frame-hall"] = 2
        };
        /// <summary>
        /// Added to the idle point's position in every stage.
        /// </summary>
        static readonly Vector3 IdlePointShift = new Vector3(1.57f, 0f, -0.84f);
        const string GraffitiSpotName = "SpraySurface (75)";
        const string GraffitiSpotPath = "@Managers/@Graffiti/Spray surfaces/SpraySurface (75)";
        const string IdlePointPath = "@Properties/Bungalow/EmployeeIdlePoints/GameObject";
        /// <summary>
        /// Registers every construction state under the combined deed.
        /// </summary>
        public static void Register()
        {
            // A repeated call after success does nothing.
            if (_registered) return;
            // Create builds a new definition on each call; if MapExpansions rejects it, the
            // exception leaves _registered false.
            if (!MapExpansionsApi.Register(Create()))
                throw new InvalidOperationException("Based could not register the Bungalow storey; inspect the MapExpansions validation errors.");
            _registered = true;
        }

        /// <summary>Builds the complete expansion with one world state per construction stage.</summary>
        public static ExpansionDefinition Create() =>
            new ExpansionDefinition
            {
                Id = "based_bungalow_storey",
                DisplayName = "Bungalow second storey",
                Version = "1.0.0",
                Source = null,
                WorldStates =
                {
                    BuildState(FloorState, 1),
                    BuildState(FrameState, 2),
                    BuildState(WallsState, 3),
                    BuildState(RaftersState, 4),
                    BuildState(RoofState, 5),
                    BuildState("complete", 6)
                }
            };

        /// <summary>Builds one construction state from copies, moves, hides, bounds and navigation.</summary>
        static WorldStateDefinition BuildState(string id, int level)
        {
            // The level passed in selects which pieces are added below; 1 is the bare floor and 6
            // is the finished storey.
            var state = new WorldStateDefinition { Id = id };
            // Shared area for the destroy and hide rules: the house footprint widened by 0.3, from
            // WallCut up to 6.
            var mass = BoundsOf(HouseWest - 0.3f, WallCut, InSouth - 0.42f, HouseEast + 0.3f, 6f, HouseNorth + 0.3f);
            // These rules apply at every level, so the ground house's roof stays hidden even when
            // finished; from level 5 the raised shell brings its own roof.
            Rule(state, RoofState, "Roof", ObjectEffect.Hide, BoundsOf(-176.67f, 0.3f, 108.73f, -163.25f, 3f, 122.13f));
            Rule(state, "porch-roof", "SmallRoof", ObjectEffect.Hide, BoundsOf(EastWall, -1.2f, PorchRoofSouth, HouseEast, -0.4f, NorthRoomSouth + 0.2f));
            Rule(state, WallsState, "OuterWalls", ObjectEffect.Destroy, mass);
            Rule(state, "corner-posts", "CornerPost", ObjectEffect.Destroy, mass);
            Rule(state, "fake-window", "FakeWindow", ObjectEffect.Hide, BoundsOf(-163.9f, -0.6f, 117.9f, OuterEast + 0.2f, 1f, 119.1f));
            Rule(state, "cladding", "Block", ObjectEffect.Destroy, BoundsOf(HouseWest - 0.3f, CladdingCut, HouseSouth - 0.3f, HouseEast + 0.3f, 6f, HouseNorth + 0.3f));
            // From level 5 the shell keeps its ShadowCaster, so the ground one stays visible only
            // before then.
            if (level < 5) Rule(state, "shadow", "ShadowCaster", ObjectEffect.Hide, mass);
            GraffitiSpot(state, level);
            IdlePoint(state);

            // This copy only carries boxes: it keeps no mesh of its own and excludes the
            // template's Colliders. It is filled by the calls below and added last.
            var geometry = new CopyDefinition
            {
                Id = "storey-build", Template = Anchor, Frame = Property, OwnMesh = false, Obstacle = false, Exclude = { "Colliders" },
                At = new LocalPoint(PropertyPivot, PropertyYaw)
            };
            // The boards meet without gaps: both floor sections share the edge at EastWall - 0.02,
            // and the north-east section and the balcony share NorthRoomSouth + 0.02.
            Solid(geometry, "boards-west", Boards, InWest, BoardsBottom, InSouth, EastWall - 0.02f, BoardsTop, InNorth);
            Solid(geometry, "boards-north-east", Boards, EastWall - 0.02f, BoardsBottom, NorthRoomSouth + 0.02f, InEast, BoardsTop, InNorth);
            // The balcony boards start at BalconyBottom, lower than the room boards, so the slab
            // is thicker.
            Solid(geometry, "balcony", Boards, EastWall - 0.02f, BalconyBottom, BalconySouth, BalconyEast, BoardsTop, NorthRoomSouth + 0.02f);

            // Adds the stair copies to the state and the landing boxes to the carrier.
            StairAndLanding(state, geometry);

            // Concrete pad at ground level beneath the stair foot.
            Solid(geometry, "stair-footing", Concrete, StairFoot - 0.35f, -4.3f, 111.2f, StairFoot + 0.75f, -3.86f, 113f);

            // The south railing starts at the landing's east edge, and the east railing omits its
            // first post because the corner post belongs to the south railing; their guard blocks
            // are pushed 0.08 outward.
            Railing(geometry, "balcony-south", true, BalconySouth + 0.03f, LandingEast, BalconyEast - 0.005f, true, true, -0.08f);
            Railing(geometry, "balcony-east", false, BalconyEast - 0.03f, BalconySouth + 0.005f, NorthRoomSouth, false, true, 0.08f);

            // Before the walls exist, the open edges are guarded: level 1 draws railings, and
            // level 2 uses only invisible blocks because the frame is in place.
            if (level <= 2)
            {
                bool rails = level == 1;
                Edge(geometry, "site-west", rails, false, InWest - 0.02f, InSouth - 0.02f, InNorth - 0.02f, true, true);
                Edge(geometry, "site-north", rails, true, InNorth - 0.02f, InWest - 0.02f, InEast, false, true);
                Edge(geometry, "site-east", rails, false, InEast, NorthRoomSouth, InNorth - 0.02f, true, false);
                Edge(geometry, "site-south-east", rails, true, NorthRoomSouth + 0.1f, BalconyEast, InEast);
                Edge(geometry, "site-south", rails, true, InSouth - 0.02f, InWest - 0.02f, EastWall, false, true);
                Edge(geometry, "site-landing", rails, false, EastWall - 0.1f, InSouth - 0.02f, LandingSouth, true, true);
            }

            // The stud frame appears only at level 2; from level 3 the shell's walls replace it.
            if (level == 2) Frame(geometry);

            if (level >= 3)
            {
                // The shell brings more parts at each later level; see Shell.
                state.Copies.Add(Shell(level));
                Terrace(geometry);
                Band(geometry);
            }

            if (level == 4) Rafters(state, geometry);

            // With source and target both at the pivot and yaw 0, Copy places each switch and lamp
            // exactly Lift higher than the original.
            if (level >= 5)
                foreach (var (copy, source, lamps) in Switches)
                {
                    var tool = Copy(copy, House + "/" + source, PropertyPivot, PropertyPivot + new Vector3(0f, Lift, 0f), 0f);
                    tool.VisualOnly = false;
                    tool.IndependentMesh = true;
                    state.Copies.Add(tool);
                    foreach (var i in lamps)
                    {
                        var lamp = Copy("lamp-" + i, House + "/" + Lamps[i], PropertyPivot, PropertyPivot + new Vector3(0f, Lift, 0f), 0f);
                        lamp.LightsOn = true;
                        // Links the lamp to its switch copy by the switch's copy id.
                        lamp.LightSwitch = "copy:" + copy;
                        state.Copies.Add(lamp);
                    }
                }

            if (level == 6) Finish(state);
            // Called for every level.
            BungalowSiteProps.Add(state, level);
            // Added after every Solid, Face and Block call above has filled its boxes.
            state.Copies.Add(geometry);
            return state;
        }

        /// <summary>A raised copy of the Bungalow's own house, without the parts that belong to the ground storey or to later stages.</summary>
        static CopyDefinition Shell(int level)
        {
            // The whole house raised by Lift. Ground-only parts are excluded, and the switches and
            // lamps are excluded because level 5 and up copy them separately.
            var copy = Copy("shell", House, PropertyPivot, PropertyPivot + new Vector3(0f, Lift, 0f), 0f);
            foreach (var part in new[] { "Foundation", "Bench", "Cabinets", "SmallRoof", "PorchBeam", "PorchBeam.001", "ModularSwitch", "ModularSwitch (1)", "FluroBar", "FluroBar (1)", "FluroBar (2)", "Block" }) copy.Exclude.Add(part);
            // Each later level drops one exclusion: the roof parts return at 5, the roof beams at
            // 4, and the sliding door only at 6.
            if (level < 5)
            {
                foreach (var collider in new[] { "Roof", "ShadowCaster", "InnerRoof", "FakeWindow" }) copy.Exclude.Add(collider);
            }
            if (level < 4) copy.Exclude.Add("RoofBeams");
            if (level < 6) copy.Exclude.Add("Sliding Glass Door");
            return copy;
        }

        /// <summary>The rafters of the hipped roof, laid from the ridge down to the eaves on every side.</summary>
        static void Rafters(WorldStateDefinition state, CopyDefinition geometry)
        {
            // Height of a rafter at a given horizontal run from the ridge.
            float Line(float run) => RafterLine - RoofPitch * run;

            var west = new List<(Vector3, Vector3)>();
            var east = new List<(Vector3, Vector3)>();
            // West rafters sit at z 109.05, 110.25 and onward every 1.2 up to 117.45, eight in
            // all. East rafters use only the first six, moved 0.07 in z so the two sets do not
            // coincide.
            for (var z = 109.05f; z < 117.6f; z += 1.2f)
            {
                west.Add((new Vector3(RoofRidgeX - 0.02f, Line(0.02f), z), new Vector3(RoofRidgeX - RafterRun, Line(RafterRun), z)));
                if (z < 115.2f) east.Add((new Vector3(RoofRidgeX + 0.02f, Line(0.02f), z + 0.07f), new Vector3(RoofRidgeX + RafterRun, Line(RafterRun), z + 0.07f)));
            }

            var north = new List<(Vector3, Vector3)>();
            var south = new List<(Vector3, Vector3)>();
            // North rafters run from x -163.6 westward every 1.2 to -172.0, eight in all; south
            // rafters use the first six, moved 0.07 in x.
            for (var x = -163.6f; x > -172.5f; x -= 1.2f)
            {
                north.Add((new Vector3(x, Line(0.02f), RoofRidgeZ + 0.02f), new Vector3(x, Line(RafterRun), RoofRidgeZ + RafterRun)));
                if (x > -169.8f) south.Add((new Vector3(x + 0.07f, Line(0.02f), RoofRidgeZ - 0.02f), new Vector3(x + 0.07f, Line(RafterRun), RoofRidgeZ - RafterRun)));
            }

            Timbers(state, "rafters-west", west);
            Timbers(state, "rafters-east", east);
            Timbers(state, "rafters-north", north);
            Timbers(state, "rafters-south", south);
            // The single hip rafter runs diagonally from the ridge corner to the north-west.
            Timbers(state, "rafters-hip", new List<(Vector3, Vector3)>
            {
                (new Vector3(RoofRidgeX - RafterWidth, Line(RafterWidth), RoofRidgeZ + RafterWidth), new Vector3(RoofRidgeX - RafterRun, Line(RafterRun), RoofRidgeZ + RafterRun))
            });
            // The valley rafter stops 0.07 short of a full run and ends on the north-room line.
            var valleyHead = RafterRun - 0.07f;
            Timbers(state, "rafters-valley", new List<(Vector3, Vector3)>
            {
                (new Vector3(RoofRidgeX + RafterWidth, Line(RafterWidth), RoofRidgeZ - RafterWidth), new Vector3(RoofRidgeX + valleyHead, Line(valleyHead), NorthRoomSouth))
            });
            // Ridge boards are faces only and go straight on the carrier, without a tilt.
            Face(geometry, "ridge-west", Timber, RoofRidgeX - 0.02f, 4.62f, 108.95f, RoofRidgeX + 0.02f, 4.92f, 118.545f);
            Face(geometry, "ridge-north", Timber, -173.03f, 4.616f, 118.513f, -163.45f, 4.916f, 118.547f);
        }

        /// <summary>
        /// Draws parallel beams as boxes on one tilted copy per group.
        /// </summary>
        static void Timbers(WorldStateDefinition state, string id, List<(Vector3 rise, Vector3 drop)> beams)
        {
            // An empty group adds nothing.
            if (beams.Count == 0) return;
            // The turn comes from the first beam alone, so each beam in a group must be parallel
            // to it.
            var tilt = Quaternion.LookRotation((beams[0].drop - beams[0].rise).normalized, Vector3.up) * Quaternion.Euler(0f, PropertyYaw, 0f);
            var copy = Tilted(id, Anchor, PropertyPivot, beams[0].rise, tilt);
            copy.OwnMesh = false;
            copy.Exclude.Add("Colliders");
            // Offsets from the first beam are turned back through the inverse, so after the copy's
            // turn each beam lands at its own rise point.
            var unturn = Quaternion.Inverse(tilt);
            for (var i = 0; i < beams.Count; i++)
            {
                var centre = PropertyPivot + unturn * (beams[i].rise - beams[0].rise);
                var run = (beams[i].drop - beams[i].rise).magnitude;
                // Each beam is a box of RafterDepth by RafterWidth, running its full length from
                // its centre along negative local x.
                Face(copy, "bar-" + i, Timber, centre.x - run, centre.y - RafterDepth / 2f, centre.z - RafterWidth / 2f, centre.x, centre.y + RafterDepth / 2f, centre.z + RafterWidth / 2f);
            }
            state.Copies.Add(copy);
        }

        /// <summary>The stud frame of every wall, with headers over doors and windows, plus collision for the interior walls and the outside boards.</summary>
        static void Frame(CopyDefinition geometry)
        {
            // NaN marks a door: StudWall gives it no sill and breaks the sole plate there.
            const float Open = float.NaN; // A door opening has no sill.
            StudWall(geometry, "frame-west", false, HouseWest + 0.06f, HouseSouth, HouseNorth, (DoorSouth, DoorNorth, Open), (117.65f, 119.13f, WindowSill));
            StudWall(geometry, "frame-north", true, HouseNorth - 0.04f, InWest - 0.02f, InEast, (-172.38f, -170.9f, WindowSill));
            StudWall(geometry, "frame-east", false, InEast + 0.05f, NorthRoomSouth, InNorth - 0.02f);
            StudWall(geometry, "frame-south", true, HouseSouth + 0.06f, InWest - 0.02f, EastWall);
            StudWall(geometry, "frame-west-room", false, EastWall - 0.08f, InSouth - 0.02f, NorthRoomSouth, (113.2f, 114.45f, Open));
            StudWall(geometry, "frame-south-east", true, NorthRoomSouth + 0.07f, EastWall + 0.1f, InEast - 0.005f);
            StudWall(geometry, "frame-partition", true, NorthRoomSouth + 0.08f, InWest - 0.02f, EastWall - 0.2f, (-175.55f, -174.25f, Open), (-171.75f, -170.55f, Open));
            StudWall(geometry, "frame-hall", false, EastWall - 0.08f, 115.5f, InNorth - 0.02f, (117.97f, 119.03f, Open));

            // The interior walls block movement along their solid runs and leave their door openings passable.
            foreach (var (id, alongX, cross, start, end, gaps) in new[]
            {
                ("frame-west-room", false, EastWall - 0.08f, InSouth - 0.02f, NorthRoomSouth, new[] { (113.2f, 114.45f) }),
                ("frame-south-east", true, NorthRoomSouth + 0.07f, EastWall + 0.1f, InEast - 0.005f, new (float, float)[0]),
                ("frame-partition", true, NorthRoomSouth + 0.08f, InWest - 0.02f, EastWall - 0.2f, new[] { (-175.55f, -174.25f), (-171.75f, -170.55f) }),
                ("frame-hall", false, EastWall - 0.08f, 115.5f, InNorth - 0.02f, new[] { (117.97f, 119.03f) })
            })
            {
                // Walks the wall from start, blocking each solid run between openings. For
                // frame-west-room this gives 109.33 to 113.2 and 114.45 to 115.35.
                var last = start;
                for (var n = 0; n <= gaps.Length; n++)
                {
                    // After the last gap, the pair (end, end) closes the final run.
                    var (from, to) = n < gaps.Length ? gaps[n] : (end, end);
                    // Runs of 0.01 or less get no block; each block is 0.1 thick, from UpperFloor
                    // to FrameTop.
                    if (from - last > 0.01f)
                        Block(geometry, id + "-block-" + Mathf.RoundToInt(last * 10f), alongX ? last : cross - 0.05f, UpperFloor, alongX ? cross - 0.05f : last, alongX ? from : cross + 0.05f, FrameTop, alongX ? cross + 0.05f : from);
                    last = to;
                }
            }

            // Two boards cross the door outside at -0.2 and 0.3, and one crosses each window at
            // 0.95.
            SiteBoard(geometry, "frame-west-door-low", false, TerraceEast, DoorSouth, DoorNorth, -0.2f);
            SiteBoard(geometry, "frame-west-door-high", false, TerraceEast, DoorSouth, DoorNorth, 0.3f);
            SiteBoard(geometry, "frame-west-window", false, TerraceEast, 117.65f, 119.13f, 0.95f);
            SiteBoard(geometry, "frame-north-window", true, 121.68f, -172.38f, -170.9f, 0.95f);
        }

        /// <summary>One outside board across an opening, reaching a little past it on either side.</summary>
        static void SiteBoard(CopyDefinition geometry, string id, bool alongX, float cross, float start, float end, float y)
        {
            // The board is 0.025 thick and 0.1 tall and reaches 0.1 past the opening on each side.
            if (alongX) Face(geometry, id, Timber, start - 0.1f, y, cross - 0.0125f, end + 0.1f, y + 0.1f, cross + 0.0125f);
            else Face(geometry, id, Timber, cross - 0.0125f, y, start - 0.1f, cross + 0.0125f, y + 0.1f, end + 0.1f);
        }

        /// <summary>A stud wall over `start`..`end`: a top plate, sole plates, headers and sills at each opening, and studs between.</summary>
        static void StudWall(CopyDefinition geometry, string id, bool alongX, float cross, float start, float end, params (float from, float to, float sill)[] openings)
        {
            // Turns a span along the wall plus a half-thickness across it into a box, whichever
            // axis the wall runs on.
            void Piece(string name, float a1, float y1, float a2, float y2, float dim)
            {
                if (alongX) Face(geometry, id + "-" + name, Timber, a1, y1, cross - dim, a2, y2, cross + dim);
                else Face(geometry, id + "-" + name, Timber, cross - dim, y1, a1, cross + dim, y2, a2);
            }

            // Half-thickness of the plates: 0.06 for the two walls named here, 0.055 for the rest.
            var dim = id == "frame-partition" || id == "frame-south-east" ? RafterWidth : 0.055f;
            // Each PlateLevels step moves the sole plate down and the top plate up by 3 mm. For
            // frame-south, at level 3, the sole starts at -0.654 and the plate tops at 1.809.
            var lift = 0.003f * PlateLevels[id];
            var floor = BoardsTop - lift;
            var joist = floor + 0.05f;
            var top = FrameTop + lift;
            // The top plate is 0.08 thick.
            var bottom = top - 0.08f;
            Piece("top-plate", start, bottom, end, top, dim);

            var last = start;
            // Openings are sorted by start here. Doors split the sole plate; windows leave it
            // whole.
            foreach (var (from, to, sill) in openings.OrderBy(o => o.from))
            {
                if (float.IsNaN(sill))
                {
                    Piece("sole-" + Mathf.RoundToInt(last * 10f), last, floor, from, joist, dim);
                    last = to;
                }
                // Headers are 0.12 deep, at DoorHead for doors and WindowHead for windows; window
                // sills are 0.05 thick below the sill height.
                var h = float.IsNaN(sill) ? DoorHead : WindowHead;
                Piece("header-" + Mathf.RoundToInt(from * 10f), from, h, to, h + 0.12f, dim);
                if (!float.IsNaN(sill)) Piece("sill-" + Mathf.RoundToInt(from * 10f), from, sill - 0.05f, to, sill, dim);
            }
            // The last sole piece runs from the end of the last door, or from the wall start, to
            // the wall end.
            Piece("sole-" + Mathf.RoundToInt(last * 10f), last, floor, end, joist, dim);

            // Studs are spread evenly along the wall and added beside every opening; a stud too close to the previous one is skipped.
            var studs = new List<float>();
            {
                // At least one interval. For frame-west, 12.4 / 0.6 = 20.67 rounds up to 21,
                // giving 22 evenly spaced studs.
                var count = Math.Max(1, (int)Math.Ceiling((end - start) / StudSpacing));
                for (var i = 0; i <= count; i++) studs.Add(Mathf.Lerp(start + 0.025f + 0.005f, end - 0.025f - 0.005f, i / (float)count));
            }
            // A stud 0.03 outside each opening edge, then all studs sorted along the wall.
            foreach (var (from, to, _) in openings) { studs.Add(from - 0.025f - 0.005f); studs.Add(to + 0.025f + 0.005f); }
            studs.Sort();
            var clear = float.NegativeInfinity;
            foreach (var m in studs)
            {
                // A stud closer than 0.06 to the last kept one is skipped.
                if (m - clear < 0.06f) continue;
                clear = m;
                // Studs overlap the sole and top plates by 0.01 at each end.
                var floorTop = joist - 0.01f;
                var headTop = bottom + 0.01f;
                var cut = openings.Where(o => m > o.from && m < o.to).ToArray();
                // A stud clear of every opening runs full height.
                if (cut.Length == 0) { Piece("stud-" + Mathf.RoundToInt(m * 100f), m - 0.025f, floorTop, m + 0.025f, headTop, 0.05f); continue; }
                // Inside an opening the stud becomes a cripple above the header, and for windows
                // also a short stud below the sill; below a door header there is nothing.
                var (_, _, sill) = cut[0];
                var leftHead = float.IsNaN(sill) ? DoorHead : WindowHead;
                Piece("cripple-" + Mathf.RoundToInt(m * 100f), m - 0.025f, leftHead + 0.11f, m + 0.025f, headTop, 0.05f);
                if (!float.IsNaN(sill)) Piece("under-" + Mathf.RoundToInt(m * 100f), m - 0.025f, floorTop, m + 0.025f, sill - 0.04f, 0.05f);
            }
        }
        /// <summary>
        /// A railing when rails is set; otherwise only an invisible guard block of GuardHeight,
        /// with no visible face.
        /// </summary>
        static void Edge(CopyDefinition geometry, string id, bool rails, bool alongX, float cross, float start, float end, bool firstPost = true, bool lastPost = true)
        {
            if (rails) Railing(geometry, id, alongX, cross, start, end, firstPost, lastPost);
            else Block(geometry, id + "-guard", alongX ? start : cross - 0.05f, UpperFloor, alongX ? cross - 0.05f : start, alongX ? end : cross + 0.05f, UpperFloor + GuardHeight, alongX ? cross + 0.05f : end);
        }

        /// <summary>The trim band around the foot of the upper walls.</summary>
        static void Band(CopyDefinition geometry)
        {
            // The trim is faces only, with no collision. Each strip is 0.05 thick and sits mostly
            // outside the wall line, from -0.95 to -0.62.
            const float X1 = HouseWest, X2 = OuterEast;
            const float Z1 = HouseSouth, Z2 = HouseNorth;
            Face(geometry, "band-west", Timber, X1 - 0.04f, -0.95f, 109.375f, X1 + 0.01f, -0.62f, 121.475f);
            Face(geometry, "band-north", Timber, -175.975f, -0.95f, Z2 - 0.01f, -163.875f, -0.62f, Z2 + 0.04f);
            Face(geometry, "band-east", Timber, X2 - 0.01f, -0.95f, 115.525f, X2 + 0.04f, -0.62f, 121.475f);
            Face(geometry, "band-south", Timber, -175.975f, -0.95f, Z1 - 0.04f, -170.025f, -0.62f, Z1 + 0.01f);
            Face(geometry, "band-landing", Timber, EastWall - 0.01f, -0.95f, 109.375f, EastWall + 0.04f, -0.62f, LandingSouth);
        }

        /// <summary>The terrace outside the west door: its boards, frame, sill and railings.</summary>
        static void Terrace(CopyDefinition geometry)
        {
            // Slab, a metal frame beneath it down to TerraceFrameBottom, and a door sill that
            // rises 6 mm above the boards.
            Solid(geometry, "terrace", Boards, TerraceWest, BoardsBottom, TerraceSouth, TerraceEast, BoardsTop, TerraceNorth);
            Solid(geometry, "terrace-frame", Metal, -177.6f, TerraceFrameBottom, TerraceSouth - 0.02f, TerraceEast, BoardsBottom, TerraceNorth + 0.02f);
            Solid(geometry, "terrace-sill", Metal, -176.215f, WallCut, DoorSouth + 0.01f, -176.04f, BoardsTop + 0.006f, DoorNorth - 0.01f);
            Railing(geometry, "terrace-south", true, TerraceSouth + 0.03f, TerraceWest + 0.005f, TerraceEast, true, true);
            Railing(geometry, "terrace-north", true, TerraceNorth - 0.03f, TerraceWest + 0.005f, TerraceEast, true, true);
            // The west railing omits both end posts, because the south and north railings already
            // place posts at those corners.
            Railing(geometry, "terrace-west", false, TerraceWest + 0.03f, TerraceSouth + 0.005f, TerraceNorth - 0.005f, false, false);
        }

        /// <summary>The stair is the game's own prefab, rotated and scaled, with a landing, posts, railings and a soffit.</summary>
        static void StairAndLanding(WorldStateDefinition state, CopyDefinition geometry)
        {
            var middle = (LandingSouth + LandingNorth) / 2f;
            // Maps StairTop on the prefab onto the landing's east edge at its middle z, turned by
            // StairYaw and scaled by StairScale.
            state.Copies.Add(Copy("stair", Stair, StairTop, new Vector3(LandingEast, UpperFloor, middle), StairYaw, StairScale));

            Solid(geometry, "landing", Metal, LandingWest, BalconyBottom, LandingSouth, LandingEast, BoardsTop, LandingNorth);

            // Faces only: a metal header under the landing's east edge.
            Face(geometry, "landing-header", Metal, LandingEast - 0.12f, BalconyBottom - 0.4f, LandingSouth + 0.005f, LandingEast + 0.12f, BalconyBottom + 0.01f, LandingNorth - 0.005f);
            // Collision only: a lip 0.3 wide and 0.18 high just east of the landing.
            Block(geometry, "landing-lip", LandingEast, BalconyBottom, LandingSouth, LandingEast + 0.3f, BalconyBottom + 0.18f, LandingNorth);
            // Posts from ground level up to the underside of the landing.
            Post(geometry, "landing-post-south", LandingEast - 0.07f, LandingSouth + 0.07f, -4.2f, BalconyBottom);
            Post(geometry, "landing-post-north", LandingEast - 0.07f, LandingNorth - 0.07f, -4.2f, BalconyBottom);
            Railing(geometry, "landing-south", true, LandingSouth + 0.03f, LandingWest, LandingEast, true, true);
            StairRail(state, geometry, "south", LandingSouth + 0.03f);
            StairRail(state, geometry, "north", LandingNorth - 0.03f);
            StairSoffit(state);
        }

        /// <summary>A thin plate along the underside of the stair, with a keep-out block beneath it.</summary>
        static void StairSoffit(WorldStateDefinition state)
        {
            // About 29.3 degrees and 6.757 long for the current rise and run.
            var tilt = Mathf.Atan2(StairRise, StairRun) * Mathf.Rad2Deg;
            var run = Mathf.Sqrt(StairRise * StairRise + StairRun * StairRun);
            var pivot = PropertyPivot;
            // The source is the pivot itself, so the pivot lands on the stair foot at -4.27925,
            // which is 0.32 below the foot's nosing of -3.95925. The plate then extends run back
            // up the slope.
            var copy = Tilted("stair-soffit", Anchor, pivot, new Vector3(StairFoot, -4.27925f, 112.1f), Quaternion.Euler(0f, 0f, -tilt));
            copy.OwnMesh = false;
            copy.Exclude.Add("Colliders");
            var zClear = 0.68f;
            // The plate is 0.02 thick and 1.36 wide; the keep-out block beneath it is 2.2 deep and
            // 0.05 wider on each side.
            Face(copy, "plate", Metal, pivot.x - run, pivot.y - 0.02f, pivot.z - zClear, pivot.x, pivot.y, pivot.z + zClear);
            Block(copy, "keep-out", pivot.x - run, pivot.y - 2.2f, pivot.z - zClear - 0.05f, pivot.x, pivot.y - 0.02f, pivot.z + zClear + 0.05f);
            state.Copies.Add(copy);
        }

        /// <summary>One side of the stair: posts along the flight, a top and middle rail and a guard under the top rail.</summary>
        static void StairRail(WorldStateDefinition state, CopyDefinition geometry, string side, float z)
        {
            // Linear nosing height: UpperFloor at LandingEast, falling to -3.95925 at StairFoot.
            float Nosing(float x) => UpperFloor - (x - LandingEast) * StairRise / StairRun;

            // Three posts 1.8 apart going up from the foot, each from 0.3 below the nosing to
            // RailHeight above it.
            foreach (var x in new[] { StairFoot - 0.05f, StairFoot - 1.85f, StairFoot - 3.65f })
            {
                Face(geometry, "stair-" + side + "-post-" + Mathf.RoundToInt(-x * 10f), Metal, x - 0.025f, Nosing(x) - 0.3f, z - 0.025f, x + 0.025f, Nosing(x) + RailHeight, z + 0.025f);
            }

            var tilt = Quaternion.Euler(0f, 0f, -Mathf.Atan2(StairRise, StairRun) * Mathf.Rad2Deg);
            var run = Mathf.Sqrt(StairRise * StairRise + StairRun * StairRun);
            var pivot = PropertyPivot;
            // Top and middle rails are tilted copies pivoted at the foot, each a bar of the full
            // flight length.
            foreach (var (id, height) in new[] { ("top", 1.03f), ("middle", 0.52f) })
            {
                var copy = Tilted("stair-" + side + "-rail-" + id, Anchor, pivot, new Vector3(StairFoot, Nosing(StairFoot) + height, z), tilt);
                copy.OwnMesh = false;
                copy.Exclude.Add("Colliders");
                Face(copy, "bar", Metal, pivot.x - run, pivot.y - 0.02f, pivot.z - 0.02f, pivot.x, pivot.y + 0.02f, pivot.z + 0.02f);
                var guardShift = side == "north" ? -0.03f : 0f;
                // Only the top rail gets a guard block, from 0.5 below it to 1.07 above; on the
                // north side it is moved 0.03 toward the stair centre.
                if (id == "top") Block(copy, "guard", pivot.x - run, pivot.y - 0.5f, pivot.z - 0.05f + guardShift, pivot.x, pivot.y + 1.07f, pivot.z + 0.05f + guardShift);
                state.Copies.Add(copy);
            }
        }

        /// <summary>The finished storey: property grids for the rooms, terrace and balcony, wall surfaces, and navigation bounds and probes.</summary>
        static void Finish(WorldStateDefinition state)
        {
            // One grid per room in Floors, with all 12 by 12 tiles, bounds from -0.75 to 2.3, and
            // the RoomWalls entries whose room matches its id.
            foreach (var f in Floors)
            {
                var floor = new PropertyExtensionDefinition
                {
                    Id = f.id, PropertyCode = "bungalow", GridIndex = f.index, GridOrigin = f.origin
                };
                for (var x = 0; x < FloorTiles; x++)
                    for (var y = 0; y < FloorTiles; y++) floor.Tiles.Add(new GridCoordinate(x, y));

                floor.Bounds.Add(BoundsOf(f.west, -0.75f, f.south, f.east, 2.3f, f.north));
                // Wall surfaces start 0.05 above the floor and are 1.75 tall.
                const float FloorSurface = UpperFloor + 0.05f;
                foreach (var (room, target, face, cross, start, end) in RoomWalls)
                    if (room == f.id)
                        WallSurfaces.Add(floor, target, face, cross, start, end, FloorSurface, 1.75f);
                state.PropertyExtensions.Add(floor);
            }
            var terrace = new PropertyExtensionDefinition
            {
                Id = TerraceGridId, PropertyCode = "bungalow", GridIndex = 1, GridOrigin = new Vector3(TerraceGridWest + 0.25f, UpperFloor, TerraceGridNorth - 0.25f)
            };
            // The terrace grid is 6 by 2 tiles over bounds 1 wide in x and 3 long in z.
            for (var x = 0; x < 6; x++) for (var y = 0; y < 2; y++) terrace.Tiles.Add(new GridCoordinate(x, y));
            terrace.Bounds.Add(BoundsOf(TerraceGridWest, -0.75f, TerraceGridSouth, -176.5f, 2.3f, TerraceGridNorth));
            state.PropertyExtensions.Add(terrace);
            var balcony = new PropertyExtensionDefinition
            {
                Id = BalconyGridId, PropertyCode = "bungalow", GridIndex = 0, GridOrigin = new Vector3(EastWall + 0.25f, UpperFloor, NorthRoomSouth - 0.25f)
            };
            // The balcony grid is 5 by 11 tiles over bounds 5.5 wide in x and 2.5 deep in z.
            for (var x = 0; x < 5; x++) for (var y = 0; y < 11; y++) balcony.Tiles.Add(new GridCoordinate(x, y));
            balcony.Bounds.Add(BoundsOf(EastWall, -0.75f, BalconySouth, BalconyEast, 2.3f, NorthRoomSouth));
            state.PropertyExtensions.Add(balcony);

            // Navigation covers the house from the ground up to 1.85, plus the stair out to just
            // past its foot.
            state.NavigationBounds = BoundsOf(HouseWest - 0.2f, -4.3f, HouseSouth - 0.2f, StairFoot + 0.9f, 1.85f, HouseNorth + 0.2f);
            state.NavigationAgents.AddRange(new[] { "Humanoid", "Ignore Costs", "Employee" });
            // Ground-level boxes around the house and beneath the stair and landing, treated as
            // existing floor.
            state.NavigationExistingFloor.Add(BoundsOf(HouseWest - 0.2f, -4.2f, NorthRoomSouth, HouseEast + 0.2f, -1.5f, HouseNorth + 0.2f));
            state.NavigationExistingFloor.Add(BoundsOf(HouseWest - 0.2f, -4.2f, HouseSouth - 0.2f, EastWall, -1.5f, NorthRoomSouth + 0.1f));
            state.NavigationExistingFloor.Add(BoundsOf(EastWall, -4.3f, 113f, HouseEast + 0.2f, -1.5f, 115.4f));
            state.NavigationExistingFloor.Add(BoundsOf(EastWall, -4.4f, HouseSouth - 0.2f, StairFoot + 1f, -3f, 111.3f));
            state.NavigationExistingFloor.Add(BoundsOf(StairFoot + 0.1f, -4.4f, 111.25f, StairFoot + 2f, -3f, 112.95f));
            state.NavigationExistingFloor.Add(BoundsOf(HouseEast + 0.2f, -4.4f, NorthRoomSouth, StairFoot + 1f, -3f, HouseNorth + 0.2f));
            state.NavigationExistingFloor.Add(BoundsOf(EastWall, -4.4f, 111.3f, LandingEast, -2.5f, 113f));
            const float SiteZ = 112.1f;
            // Probes run from the ground past the stair foot, up the flight, across the landing
            // and balcony, and into the rooms.
            state.NavigationProbes.Add(new Vector3(StairFoot + 0.8f, -4f, SiteZ));
            var midX = StairFoot - 0.6f;
            // On the flight, 0.6 up from the foot: -0.65 - 5.29155 * 3.30925 / 5.89155 gives about
            // -3.622.
            state.NavigationProbes.Add(new Vector3(midX, UpperFloor - (midX - LandingEast) * StairRise / StairRun, SiteZ));
            state.NavigationProbes.Add(new Vector3(-169.1f, UpperFloor, SiteZ));
            state.NavigationProbes.Add(new Vector3(-167f, UpperFloor, 114f));
            state.NavigationProbes.Add(new Vector3(-171f, UpperFloor, 113.8f));
            state.NavigationProbes.Add(new Vector3(-173f, UpperFloor, 118.5f));
            state.NavigationProbes.Add(new Vector3(-167f, UpperFloor, 118.5f));
        }

        /// <summary>Hides the spray surface until the roof stage, then lifts it onto the upper storey.</summary>
        static void GraffitiSpot(WorldStateDefinition state, int level)
        {
            // Below level 5 the spray surface is hidden by name within an area; from level 5 it is
            // moved up by Lift.
            if (level < 5)
                state.Rules.Add(new ObjectRule { Id = "graffiti-spot", Name = GraffitiSpotName, Side = WorldSide.Unchanged, Effect = ObjectEffect.Hide, Area = BoundsOf(-173.5f, -1f, 109.5f, -169.5f, 2.5f, 115f) });
            else state.Moves.Add(new ObjectMoveDefinition { Id = "graffiti-spot", Path = GraffitiSpotPath, Offset = new Vector3(0f, Lift, 0f), Optional = true });
        }

        static void IdlePoint(WorldStateDefinition state)
        {
            // The same idle-point move is added at every level.
            state.Moves.Add(new ObjectMoveDefinition { Id = "idle-point-0", Path = IdlePointPath, Offset = IdlePointShift, Optional = true });
        }

        static void Rule(WorldStateDefinition state, string id, string name, ObjectEffect effect, Bounds area)
        {
            // Rules match objects by name under the parent "bungalow" within the given area.
            state.Rules.Add(new ObjectRule { Id = id, Name = name, Parent = "bungalow", Side = WorldSide.Unchanged, Effect = effect, Area = area });
        }

        /// <summary>A metal railing: evenly spaced posts, top, middle and low rails, and an invisible guard block along its line.</summary>
        static void Railing(CopyDefinition geometry, string id, bool alongX, float cross, float start, float end, bool firstPost = true, bool lastPost = true, float guardShift = 0f)
        {
            // The top rail tops out at Top, 0.4.
            const float Top = UpperFloor + RailHeight;
            // Posts about 1.2 apart, at least two. The 1.5 long landing railing gets ceil(1.25) +
            // 1 = 3.
            var m = Math.Max(2, (int)Math.Ceiling((end - start) / 1.2f) + 1);
            // firstPost and lastPost drop the end posts where a neighbouring railing already has
            // one.
            for (var i = firstPost ? 0 : 1; i < (lastPost ? m : m - 1); i++)
            {
                var at = Mathf.Lerp(start + 0.025f, end - 0.025f, (float)i / (m - 1));
                if (alongX) Face(geometry, id + "-post-" + i, Metal, at - 0.025f, UpperFloor, cross - 0.025f, at + 0.025f, Top, cross + 0.025f);
                else Face(geometry, id + "-post-" + i, Metal, cross - 0.025f, UpperFloor, at - 0.025f, cross + 0.025f, Top, at + 0.025f);
            }

            // Where an end post is dropped, the rails stop 0.02 shorter at that end.
            var firstLine = start + 0.025f + (firstPost ? 0f : 0.02f);
            var lastLine = end - 0.025f - (lastPost ? 0f : 0.02f);
            foreach (var (name, height) in new[] { ("top", Top - 0.05f), ("middle", UpperFloor + 0.5f), ("low", UpperFloor + 0.1f) })
            {
                if (alongX) Face(geometry, id + "-rail-" + name, Metal, firstLine, height, cross - 0.02f, lastLine, height + 0.04f, cross + 0.02f);
                else Face(geometry, id + "-rail-" + name, Metal, cross - 0.02f, height, firstLine, cross + 0.02f, height + 0.04f, lastLine);
            }
            // The invisible guard runs the full length, 0.1 thick and GuardHeight tall, moved
            // across the line by guardShift.
            var line = cross + guardShift;
            Block(geometry, id + "-guard", alongX ? start : line - 0.05f, UpperFloor, alongX ? line - 0.05f : start, alongX ? end : line + 0.05f, UpperFloor + GuardHeight, alongX ? line + 0.05f : end);
        }

        /// <summary>A vertical post spanning two given heights.</summary>
        static void Post(CopyDefinition copy, string id, float x, float z, float bottom, float top)
        {
            // A 0.12 square post with collision.
            Solid(copy, id, Metal, x - RafterWidth, bottom, z - RafterWidth, x + RafterWidth, top, z + RafterWidth);
        }

        /// <summary>
        /// Defaults to a visual-only copy with its own mesh and no obstacle; callers switch these
        /// where needed.
        /// </summary>
        static CopyDefinition Copy(string id, string template, Vector3 source, Vector3 target, float yaw, float scale = 1f)
        {
            return new CopyDefinition
            {
                Id = id, Template = template, Frame = Property, Scale = scale,
                // Scale and rotation apply around the property pivot, so the source point lands exactly on the target.
                At = new LocalPoint(target - Quaternion.Euler(0f, yaw, 0f) * (scale * (source - PropertyPivot)), yaw + PropertyYaw),
                IndependentMesh = true, VisualOnly = true, Obstacle = false
            };
        }

        /// <summary>A copy turned by `turn` about the property pivot, with the source point landing on the target.</summary>
        static CopyDefinition Tilted(string id, string template, Vector3 source, Vector3 target, Quaternion turn)
        {
            // The yaw is carried in the tilt, not in At: the given turn is composed with
            // PropertyYaw and stored as Euler angles.
            var tilt = turn * Quaternion.Euler(0f, PropertyYaw, 0f);
            return new CopyDefinition
            {
                Id = id, Template = template, Frame = Property,
                At = new LocalPoint(target - turn * (source - PropertyPivot), 0f),
                Tilt = tilt.eulerAngles, IndependentMesh = true, VisualOnly = true, Obstacle = false
            };
        }

        /// <summary>
        /// The same box, once as a visible face and once as a collision block whose id ends in
        /// "-collision".
        /// </summary>
        static void Solid(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
        {
            Face(copy, id, material, x1, y1, z1, x2, y2, z2);
            Block(copy, id + "-collision", x1, y1, z1, x2, y2, z2);
        }
        static void Block(CopyDefinition copy, string id, float x1, float y1, float z1, float x2, float y2, float z2)
        {
            // Collision only, with no material.
            copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Block, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
        }
        static void Face(CopyDefinition copy, string id, string material, float x1, float y1, float z1, float x2, float y2, float z2)
        {
            // Board material tiles every 2 m, every other material every 1 m.
            copy.Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Face, Material = material, TileMetres = material == Boards ? 2f : 1f, Box = BoundsOf(x1, y1, z1, x2, y2, z2) });
        }
        /// <summary>
        /// The first three arguments are taken as the minimum corner and the last three as the
        /// maximum.
        /// </summary>
        static Bounds BoundsOf(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            var b = new Bounds();
            b.SetMinMax(new Vector3(x1, y1, z1), new Vector3(x2, y2, z2));
            return b;
        }
    }
}
