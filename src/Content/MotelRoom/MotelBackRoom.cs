/*
 * Defines the back-room expansion as five MapExpansions world states, each built from scratch by
 * BuildState from a stage number 0 to 4 rather than by layering on the previous state. Most
 * helpers add boxes to one shared "backroom-shell" CopyDefinition per state, which BuildState
 * appends last. Cloned scene objects, rules, navigation data and the property extension go
 * straight onto the state. Register submits the definition once, guarded by a static flag. All
 * placement comes from the world-space constants below, so moving the room means shifting them
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Based.Content.Bungalow;
using UnityEngine;
using MapExpansions;
using BreakthroughKit = Based.Content.Breakthrough;

namespace Based.Content.MotelRoom;

public static class MotelBackRoom
{
     /// <summary>
     /// Public ids: ExtensionId names the property extension that only the complete state adds, and
     /// the five state ids are the ones Create registers.
     /// </summary>
     public const string ExtensionId = "motel-backroom";
     public const string FellingState = "felling";
     public const string ClearingState = "clearing";
     public const string PostsState = "posts";
     public const string WallsState = "walls";
     public const string CompleteState = "complete";

     /// <summary>
     /// Scene paths. Room supplies the curtain, switch and lamp templates, and Unit supplies the
     /// window sashes.
     /// </summary>
     const string Property = "@Properties/MotelRoom";
     const string Room = Property + "/MotelRoom/";
     const string Unit = Room + "Motel Unit/Motel unit/";
     const string Motel = "Map/Hyland Point/Region_Northtown/Motel/";
     const string Anchor = Property + "/MotelRoom/Step";

     /// <summary>
     /// Yaw in degrees, used for the site table, the north wall slices, the switch and the lamps.
     /// </summary>
     const float PropertyYaw = 90f;
     const string Fence = "Map/Hyland Point/Region_Docks/Dark Market Area/Docks Warehouse/InteriorDisable/Mezzanine/docks mezzanine/FenceBars";
     /// <summary>
     /// The rail sits 0.7 above the platform floor. The block behind each fence run rises
     /// GuardHeight (2) above the floor.
     /// </summary>
     const float FenceAboveFloor = 0.7f;
     const float GuardHeight = 2f;

     /// <summary>
     /// The platform's stacked heights are beams 0.30–0.50, joists 0.50–0.67 and boards 0.67 up to
     /// Floor 0.72.
     /// </summary>
     internal const float Floor = 0.72f;
     const float Ceiling = 3.30f;
     const float RoofBottom = 3.32f;
     const float RoofTop = 3.52f;

     /// <summary>
     /// The room's inside spans X West..East and Z South..North. The *Out values are the outer wall
     /// faces, about 0.35 outside. RoomWall..RoomInner is the motel room's back wall, 0.34 thick.
     /// The opening runs Z GapSouth..GapNorth (2 m wide) and up to GapTop.
     /// </summary>
     const float West = -80.74f;
     const float East = -74.24f;
     const float South = 81.66f;
     const float North = 86.66f;
     const float WestOut = -81.09f;
     const float SouthOut = 81.30f;
     const float NorthOut = 87.02f;
     const float RoomWall = -74.23f;
     const float RoomInner = -73.89f;
     internal const float GapSouth = 82.16f;
     internal const float GapNorth = 84.16f;
     internal const float GapTop = 2.95f;

     const float BeamBottom = 0.30f;
     const float BeamTop = 0.50f;
     const float JoistTop = 0.67f;

     /// <summary>
     /// The neighbouring unit is cloned for walls and roof. Its source foot point is (UnitWall, 0,
     /// UnitSouth), and UnitLength 5.72 is the longest slice WallSlice keeps.
     /// </summary>
     const string NeighbourUnit =
     "Map/Hyland Point/Region_Northtown/Motel/Benji's Room/Motel Unit/Motel unit/Motel_Unit1";
     const float UnitWall = -74.23f;
     const float UnitSouth = NorthOut;
     const float UnitLength = 5.72f;

     /// <summary>
     /// Roof plane of the cloned unit: RoofAt uses the ridge point and the pitch in degrees.
     /// Overhang is how far below that plane RoofSlice starts cutting.
     /// </summary>
     const float EaveX = -75.06f;
     const float RidgeX = -69.98f;
     const float RidgeY = 6f;
     const float Pitch = 23.95f;
     const float Overhang = 0.10f;
     const float BrickBand = 0.0757f;

     const string Concrete = "concrete_grey2";
     const string Plaster = "Plaster1";
     const string Fascia = "Wood1";
     const string Trim = "wood_mediumbrown";
     const string Wallpaper = "wallpaper light yellow";
     const string Carpet = "carpet green mat";
     const string CeilingTiles = "ceiling";

     const int GridIndex = 0;
     /// <summary>
     /// Inclusive ranges give a grid of 10 × 13 = 130 build tiles.
     /// </summary>
     const int TileXMin = 0, TileXMax = 9, TileYMin = 0, TileYMax = 12;
     /// <summary>
     /// Used as the switch's copy id, and referenced by each lamp as "copy:" + SwitchId.
     /// </summary>
     public const string SwitchId = "backroom-switch";

     static bool registered;

     /// <summary>
     /// West-wall window opening, 1.66 wide in Z and from 1.63 to 2.72 high. Plaster, wallpaper and
     /// surfaces are split around it.
     /// </summary>
     const float WindowSouth = 83.33f, WindowNorth = 84.99f;
     const float WindowBottom = 1.63f;
     const float WindowTop = 2.72f;

     /// <summary>
     /// Points on the motel room's own window and curtains. They act as source pivots when those
     /// objects are cloned to the back room's west wall.
     /// </summary>
     const float RoomWindowFace = -67.793f;
     const float RoomWindowZ = 85.469f;
     const float RoomCurtainBack = -67.892f;

     static readonly Vector3 PropertyPivot = new(-70f, 0, 84f);
     static readonly SiteKit Kit = new(Property, Anchor, PropertyPivot, PropertyYaw,
          new[] { "Cube", "Cube (1)", "Quad", "Quad (1)" });
     static readonly Vector3 FencePivot = new(-39.8f, 2.45f, 34.812f);
     static readonly WallSpec BackWall = new(false, RoomWall, RoomInner, true, Floor,
          "Brick", 1f, Wallpaper, 1f, Plaster, 1f, Trim, Floor + 0.1f, 1f, "wood brown", 1f, 0.075f);
     static readonly Vector3 GridOrigin = new(-80.49f, 0.721f, 86.41f);
     /// <summary>
     /// Posts form a 3 × 2 grid. PostGround[x, z] is the ground height under post (PostX[x],
     /// PostZ[z]), where both the stake and the post foot are placed.
     /// </summary>
     static readonly float[] PostX = { -75.9f, -78.4f, -80.95f };
     static readonly float[] PostZ = { 81.45f, 86.87f };
     static readonly float[,] PostGround = { { -0.47f, -0.71f }, { -2.35f, -2.77f }, { -3.39f, -3.64f } };

     public static readonly Bounds BackRoom = SiteKit.BoundsOf(West, 0.4f, South, East, Ceiling, North);

     /// <summary>
     /// The strip on the motel-room side of the opening, X RoomInner to -72.90. It spans Z
     /// 81.90–84.40, which covers the 82.16–84.16 gap with 0.24 to spare at each end.
     /// </summary>
     public static readonly IReadOnlyList<Bounds> KeepClear =
     [
          SiteKit.BoundsOf(RoomInner, Floor, 81.90f, -72.90f, RoofTop, 84.40f)
     ];

     /// <summary>
     /// Tree points as (x, z), removed in every state from clearing onward.
     /// </summary>
     internal static readonly Vector2[] Pines = { new(-79.27f, 83.4f), new(-77.46f, 87.82f) };

     /// <summary>
     /// Idempotent: a repeat call after success returns at once. On failure it throws before
     /// setting the flag, so a later call tries again.
     /// </summary>
     public static void Register()
     {
          if (registered) return;
          if (!MapExpansionsApi.Register(Create())) throw new InvalidOperationException("Based could not register the motel back room; inspect the MapExpansions validation errors.");
          registered = true;
     }

     /// <summary>
     /// Builds a new definition on each call. The five states are listed in stage order.
     /// </summary>
     public static ExpansionDefinition Create() => new()
     {
          Id = "based_motel_backroom",
          DisplayName = "Motel back room",
          Version = "1.0.0",
          Source = null,
          WorldStates =
          {
               BuildState(FellingState, 0),
               BuildState(ClearingState, 1),
               BuildState(PostsState, 2),
               BuildState(WallsState, 3),
               BuildState(CompleteState, 4)
          }
     };

     /// <summary>
     /// Stage 0 returns with only the site table, so its geometry copy is never added. From stage 1
     /// the pines and grass go. Stage 1 adds stakes only. Stage 2 adds platform and railing, stage
     /// 3 the platform and shell without railing, and stage 4 the shell plus finishing.
     /// Breakthrough and Navigation run from stage 2. The table is kept up to stage 3.
     /// </summary>
     static WorldStateDefinition BuildState(string id, int stage)
     {
          var state = new WorldStateDefinition { Id = id };
          if (stage < 4) SiteTable(state);
          if (stage == 0) return state;

          for (int i = 0; i < Pines.Length; i++)
               MapTrees.Remove(state, "pine-" + i, Pines[i].x, Pines[i].y);
          // The grass area reaches from Y -20 to 20 so that ground at any height within the
          // footprint is caught. Its east edge is the motel wall.
          state.Rules.Add(new ObjectRule
          {
               Id = "grass",
               Name = "",
               Side = WorldSide.Both,
               Effect = ObjectEffect.ClearGrass,
               Area = SiteKit.BoundsOf(-81.39f, -20f, 81f, RoomWall, 20f, 87.32f)
          });

          // Every geometry helper below writes into this one copy. It is added to the state only
          // after all of them have run.
          var geometry = Kit.Boxes("backroom-shell");
          if (stage == 1)
          {
               Clearing(state, geometry);
          }
          else
          {
               Platform(geometry);
               if (stage == 2)
               {
                    Railing(state, geometry);
               }
               else
               {
                    Shell(state, geometry);
                    CanalWindow(state, geometry, stage);
               }
               Breakthrough(state, geometry, stage);
               Navigation(state);
          }
          if (stage == 4) Finish(state, geometry);
          state.Copies.Add(geometry);
          return state;
     }

     static void SiteTable(WorldStateDefinition state)
     {
          Kit.Table(state, "backroom-kit", new Vector3(-68.35f, 0, 70.1f), PropertyYaw);
          Kit.Bucket(state, "backroom-kit-bucket", new Vector3(-68.2f, 0, 71.6f), 35f);
          Kit.JerryCan(state, "backroom-kit-can", new Vector3(-68.3f, 0, 73.4f), 60f);
     }

     /// <summary>
     /// One stake per post position, six in all, set at that post's ground height.
     /// </summary>
     static void Clearing(WorldStateDefinition state, CopyDefinition geometry)
     {
          for (int x = 0; x < PostX.Length; x++)
               for (int z = 0; z < PostZ.Length; z++)
                    SiteKit.Stake(geometry, "stake-" + x + "-" + z, new Vector3(PostX[x], PostGround[x, z], PostZ[z]), 0.6f);
          Kit.Cone(state, "backroom-cone", new Vector3(-75.2f, 0, 80.9f));
     }

     /// <summary>
     /// Under each PostX line a 0.18-wide beam runs the full Z length. The posts are 0.01 narrower
     /// than the beam and reach from 0.2 below ground up to BeamBottom.
     /// </summary>
     static void Platform(CopyDefinition geometry)
     {
          for (int x = 0; x < PostX.Length; x++)
          {
               float postX = PostX[x];
               SiteKit.Solid(geometry, "beam-" + x, "wood brown", postX - 0.09f, BeamBottom, 81.36f, postX + 0.09f, BeamTop, 86.96f);
               for (int z = 0; z < PostZ.Length; z++)
                    SiteKit.Solid(geometry, "post-" + x + "-" + z, "wood brown",
                         postX - 0.09f + 0.005f, PostGround[x, z] - 0.2f, PostZ[z] - 0.09f + 0.005f,
                         postX + 0.09f - 0.005f, BeamBottom, PostZ[z] + 0.09f - 0.005f);
          }
          SiteKit.Solid(geometry, "ledger", "wood brown", -74.39001f, 0.32000002f, 81.36f, RoomWall, BeamTop, 86.96f);

          // z starts at 81.4 and steps by 0.6 while below 86.97, giving 10 joists at 81.4, 82.0 …
          // 86.8. The extra north joist closes the platform edge at 86.92–86.97.
          int joist = 0;
          for (float z = 81.4f; z < 86.96999f; z += 0.6f)
               SiteKit.Face(geometry, "joist-" + joist++, "wood brown", -81.07f, BeamTop, z - 0.025f, -74.39001f, JoistTop, z + 0.025f);
          SiteKit.Face(geometry, "joist-north", "wood brown", -81.07f, BeamTop, 86.92f, -74.39001f, JoistTop, 86.96999f);
          SiteKit.Solid(geometry, "boards", "wood planks medium brown mat", -81.079994f, JoistTop, 81.310005f, RoomWall, Floor, 87.009995f);
     }

     /// <summary>
     /// Only the west, south and north edges get rails. The east side meets the motel wall. The
     /// west run asks FenceRun to drop its end posts, while the south and north runs keep theirs.
     /// </summary>
     static void Railing(WorldStateDefinition state, CopyDefinition geometry)
     {
          float railY = Floor + FenceAboveFloor;
          float end = -74.4157f;
          FenceRun(state, geometry, "west", false, -80.96999f, 81.420006f, 86.899994f, railY, false, false);
          FenceRun(state, geometry, "south", true, 81.420006f, -80.96999f, end, railY, true, true);
          FenceRun(state, geometry, "north", true, 86.899994f, -80.96999f, end, railY, true, true);
     }

     /// <summary>
     /// Walls are cloned slices of the neighbour unit. The west run from SouthOut to NorthOut is
     /// 81.30 → 87.02 = 5.72, so one full slice fits. The south and north runs from WestOut to
     /// RoomWall are 6.86, made of a 5.72 slice plus a 1.14 one.
     /// </summary>
     static void Shell(WorldStateDefinition state, CopyDefinition geometry)
     {
          float shortLength = 1.1399932f;
          var west = WallSlice("wall-west", new Vector3(WestOut, 0, SouthOut), 0f, UnitLength);
          // Cuts are in the template's own coordinates. For the yaw-0 west slice the source is
          // shifted by 87.02 − 81.30 = 5.72 in Z, so the window's 83.33–84.99 becomes 89.05–90.71.
          west.Cuts.Add(SiteKit.BoundsOf(-75.23f, WindowBottom, 89.05f, -73.23f, WindowTop, 90.70999f));
          state.Copies.Add(west);
          var south = WallSlice("wall-south-0", new Vector3(UnitWall, 0, SouthOut), -90f, UnitLength);
          south.Cuts.Add(SiteKit.BoundsOf(-75.23f, -1f, 86.02f, -74.23f, 9f, 87.1f));
          state.Copies.Add(south);
          state.Copies.Add(WallSlice("wall-south-1", new Vector3(-79.950005f, 0, SouthOut), -90f, shortLength));
          state.Copies.Add(WallSlice("wall-north-0", new Vector3(WestOut, 0, NorthOut), PropertyYaw, UnitLength));
          state.Copies.Add(WallSlice("wall-north-1", new Vector3(-75.369995f, 0, NorthOut), PropertyYaw, shortLength));

          SiteKit.Block(geometry, "wall-south", WestOut, 0, SouthOut, RoomWall, RoofBottom, South);
          SiteKit.Block(geometry, "wall-north", WestOut, 0, North, RoomWall, RoofBottom, NorthOut);
          SiteKit.Block(geometry, "wall-west", WestOut, 0, South, West, RoofBottom, North);

          // The west plaster comes in four pieces around the window: south and north of it at full
          // height, below it up to 1.61 and above it from WindowTop.
          float plasterBottom = 0.67300004f;
          SiteKit.Face(geometry, "plaster-west", Plaster, -80.75f, plasterBottom, South, West, RoofBottom, WindowSouth);
          SiteKit.Face(geometry, "plaster-west-north", Plaster, -80.75f, plasterBottom, WindowNorth, West, RoofBottom, North);
          SiteKit.Face(geometry, "plaster-west-low", Plaster, -80.75f, plasterBottom, WindowSouth, West, 1.61f, WindowNorth);
          SiteKit.Face(geometry, "plaster-west-high", Plaster, -80.75f, WindowTop, WindowSouth, West, RoofBottom, WindowNorth);
          SiteKit.Face(geometry, "plaster-south", Plaster, West, plasterBottom, 81.65f, East, RoofBottom, South);
          SiteKit.Face(geometry, "plaster-north", Plaster, West, plasterBottom, North, East, RoofBottom, 86.670006f);

          SiteKit.Face(geometry, "rim-west", "wood brown", -81.079994f, 0, South, West, 0.667f, North);
          SiteKit.Face(geometry, "rim-south", "wood brown", -81.079994f, 0, 81.310005f, -74.233f, 0.667f, South);
          SiteKit.Face(geometry, "rim-north", "wood brown", -81.079994f, 0, North, -74.233f, 0.667f, 87.009995f);
          SiteKit.Face(geometry, "brick-corner-sw", "Brick", -81.165695f, 0, 81.224304f, WestOut, 0.7155f, SouthOut);
          SiteKit.Face(geometry, "brick-corner-nw", "Brick", -81.165695f, 0, NorthOut, WestOut, 0.7155f, 87.095695f);
          SiteKit.Face(geometry, "sill-west", "wood brown", -81.165695f, -0.12f, 81.224304f, West, 0, 87.095695f);
          SiteKit.Face(geometry, "sill-south", "wood brown", West, -0.12f, 81.224304f, -74.233f, 0, South);
          SiteKit.Face(geometry, "sill-north", "wood brown", West, -0.12f, North, -74.233f, 0, 87.095695f);

          // Each roof slice is flattened, so a source run of dx covers dx / cos(Pitch)
          // horizontally. For example, -75.06..-70.05 is 5.01 / 0.914 ≈ 5.48, so the first slice
          // reaches from fasciaX -81.19 to about -75.71 (secondWest). The second slice takes
          // (−74.24 − secondWest) × cos ≈ 1.34 of source from -73.5, which fills up to the motel
          // wall.
          float cos = Mathf.Cos(Pitch * Mathf.Deg2Rad);
          float fasciaX = -81.189995f;
          float split = -70.05f;
          float secondWest = fasciaX + (split - EaveX) / cos;
          state.Copies.Add(RoofSlice("roof-0", EaveX, split, fasciaX));
          state.Copies.Add(RoofSlice("roof-1", -73.5f, -73.5f + (-74.240005f - secondWest) * cos, secondWest));
          SiteKit.Block(geometry, "roof", fasciaX, RoofBottom, SouthOut, RoomWall, RoofTop, NorthOut);
          SiteKit.Face(geometry, "fascia-west", Fascia, fasciaX - 0.02f, Ceiling, 81.28001f, fasciaX, 3.53f, 87.03999f);
          SiteKit.Face(geometry, "fascia-south", Fascia, fasciaX, RoofBottom, 81.28001f, RoomWall, 3.53f, SouthOut);
          SiteKit.Face(geometry, "fascia-north", Fascia, fasciaX, RoofBottom, NorthOut, RoomWall, 3.53f, 87.03999f);
          SiteKit.Face(geometry, "soffit-west", Fascia, fasciaX, Ceiling, SouthOut, WestOut, RoofBottom, NorthOut);
          SiteKit.Face(geometry, CeilingTiles, Plaster, West, Ceiling, South, East, RoofBottom, North);
     }

     /// <summary>
     /// Sash objects from the motel room's window are rotated 180° onto the back room's outer west
     /// face. centre equals GapNorth only because the window's middle, (83.33 + 84.99) / 2, is also
     /// 84.16.
     /// </summary>
     static void CanalWindow(WorldStateDefinition state, CopyDefinition geometry, int stage)
     {
          float centre = GapNorth;
          var source = new Vector3(RoomWindowFace, 0, RoomWindowZ);
          var target = new Vector3(-81.099495f, 0, centre);
          state.Copies.Add(Kit.Copy("canal-sash-l", Unit + "Motel_Unit1/Window.L", source, target, 180f, 1f));
          state.Copies.Add(Kit.Copy("canal-sash-r", Unit + "Motel_Unit1/Window.R", source, target, 180f, 1f));
          SiteKit.Face(geometry, "canal-jamb-south", Plaster, -81.09499f, 1.62f, 83.310005f, -80.75f, WindowTop, WindowSouth);
          SiteKit.Face(geometry, "canal-jamb-north", Plaster, -81.09499f, 1.62f, WindowNorth, -80.75f, WindowTop, 85.009995f);
          SiteKit.Face(geometry, "canal-head", Plaster, -81.09499f, WindowTop, WindowSouth, -80.75f, 2.74f, WindowNorth);
          SiteKit.Face(geometry, "canal-sill", Trim, -81.09499f, 1.6f, 83.29f, -80.7f, WindowBottom, 85.03f);
          // Curtains are cloned only in the complete state.
          if (stage < 4) return;

          var curtains = Kit.Copy("canal-curtains", Room + "Curtains", new Vector3(RoomCurtainBack, 0, RoomWindowZ), new Vector3(-80.725f, 0, centre), 180f, 1f);
          curtains.VisualOnly = false;
          state.Copies.Add(curtains);
     }

     /// <summary>
     /// The neighbour unit is cut down to a strip of its wall from X -74.45 to -74.05, about
     /// UnitWall, below RoofBottom. For shorter slices, everything past UnitSouth + length is also
     /// removed. For 1.14 that means from Z 88.16 on. The 5.719 threshold lets a full 5.72 slice
     /// skip that cut despite float error.
     /// </summary>
     static CopyDefinition WallSlice(string id, Vector3 foot, float yaw, float length)
     {
          var copy = Neighbour(Kit.Copy(id, NeighbourUnit, new Vector3(UnitWall, 0, UnitSouth), foot, yaw, 1f));
          copy.Cuts.Add(SiteKit.BoundsOf(-82.23f, -1f, 86.02f, -74.450005f, 9f, 94.02f));
          copy.Cuts.Add(SiteKit.BoundsOf(-74.05f, -1f, 86.02f, -62.230003f, 9f, 94.02f));
          copy.Cuts.Add(SiteKit.BoundsOf(-74.450005f, RoofBottom, 86.02f, -74.05f, 9f, 94.02f));
          if (length < 5.719f)
               copy.Cuts.Add(SiteKit.BoundsOf(-75.23f, -1f, UnitSouth + length, -73.23f, 9f, 94.02f));
          return copy;
     }

     /// <summary>
     /// Roof height at x. For the eave, 6 − tan(23.95°) × (−69.98 + 75.06) ≈ 6 − 0.444 × 5.08 ≈
     /// 3.74.
     /// </summary>
     static float RoofAt(float x) => RidgeY - Mathf.Tan(Pitch * Mathf.Deg2Rad) * (RidgeX - x);

     /// <summary>
     /// The template is rotated by −Pitch about Z so that the roof plane lies flat at RoofTop. The
     /// point on the plane at `from` lands at (westX, RoofTop, SouthOut). Source outside from..to
     /// is cut away. Then 0.2-wide strips remove everything below RoofAt(x) − Overhang, leaving
     /// only the roof sheet. The last strip is clipped to `to` by Math.Min.
     /// </summary>
     static CopyDefinition RoofSlice(string id, float from, float to, float westX)
     {
          var copy = Neighbour(Kit.Copy(id, NeighbourUnit, new Vector3(from, RoofAt(from), UnitSouth), new Vector3(westX, RoofTop, SouthOut), Quaternion.Euler(0, 0, -Pitch)));
          copy.Cuts.Add(SiteKit.BoundsOf(from - 8f, -1f, 86.02f, from, 9f, 94.02f));
          copy.Cuts.Add(SiteKit.BoundsOf(to, -1f, 86.02f, to + 12f, 9f, 94.02f));
          for (int i = 0; from + i * 0.2f < to; i++)
          {
               float x = from + i * 0.2f;
               copy.Cuts.Add(SiteKit.BoundsOf(x, -1f, 86.02f, Math.Min(x + 0.2f, to), RoofAt(x) - Overhang, 94.02f));
          }
          return copy;
     }

     /// <summary>
     /// Every wall and roof slice drops these named children of the neighbour unit.
     /// </summary>
     static CopyDefinition Neighbour(CopyDefinition copy)
     {
          copy.Exclude.Add("Window.L");
          copy.Exclude.Add("Window.R");
          copy.Exclude.Add("Rockbed.001");
          return copy;
     }

     /// <summary>
     /// The gap bounds span X -74.43..-73.79, a little wider than the motel wall's two faces, so
     /// that the cut reaches through both. The decal and the two colliders are disabled within the
     /// opening.
     /// </summary>
     static void Breakthrough(WorldStateDefinition state, CopyDefinition geometry, int stage)
     {
          var gap = SiteKit.BoundsOf(-74.43f, 0.725f, GapSouth, -73.79f, GapTop, GapNorth);
          Cut(state, "gap-unit", "Motel_Unit1", "Motel unit", gap);
          Cut(state, "gap-interior", "Interior", "Motel unit", gap);
          state.Rules.Add(new ObjectRule { Id = "gap-decal", Name = "Quad", Parent = "Decals 0001", Side = WorldSide.Both, Effect = ObjectEffect.Disable, Area = gap });
          state.Rules.Add(new ObjectRule { Id = "gap-outer-collider", Name = "Cube", Parent = "Colliders", Side = WorldSide.Both, Effect = ObjectEffect.Disable, Area = SiteKit.BoundsOf(-74.3f, 1.5f, 83.6f, -74f, 2.5f, 84.7f) });
          state.Rules.Add(new ObjectRule { Id = "gap-inner-collider", Name = "Cube (2)", Parent = "InteriorColliders", Side = WorldSide.Both, Effect = ObjectEffect.Disable, Area = SiteKit.BoundsOf(-74.1f, 1.5f, 83.6f, -73.9f, 2.8f, 84.7f) });

          // Four blocks frame the opening: full-height pieces south and north of it, a lintel
          // above GapTop and a sill below 0.715.
          SiteKit.Block(geometry, "back-wall-south", RoomWall, 0.04f, 81.31f, RoomInner, 4.05f, GapSouth);
          SiteKit.Block(geometry, "back-wall-north", RoomWall, 0.04f, GapNorth, RoomInner, 4.05f, 87.01f);
          SiteKit.Block(geometry, "back-wall-lintel", RoomWall, GapTop, GapSouth, RoomInner, 4.05f, GapNorth);
          SiteKit.Block(geometry, "back-wall-sill", RoomWall, 0.04f, GapSouth, RoomInner, 0.71500003f, GapNorth);

          // The complete state gets wallpapered jambs and head, a trim threshold, and trim on both
          // faces. That trim extends 0.06 past the gap on each side and above it (82.10, 84.22,
          // 3.01). The room-side trim starts at Floor, the back-room side at 0.725.
          if (stage == 4)
          {
               SiteKit.Face(geometry, "gap-jamb-south", Wallpaper, East, 0.726f, GapSouth, RoomInner, GapTop, 82.18f);
               SiteKit.Face(geometry, "gap-jamb-north", Wallpaper, East, 0.726f, 84.14001f, RoomInner, GapTop, GapNorth);
               SiteKit.Face(geometry, "gap-head", Wallpaper, East, 2.93f, 82.18f, RoomInner, GapTop, 84.14001f);
               SiteKit.Face(geometry, "gap-threshold", Trim, East, 0.71500003f, GapSouth, -73.88f, 0.726f, GapNorth);
               foreach (var (side, fromX, toX, bottom) in new[] { ("backroom", -74.259995f, East, 0.725f), ("room", RoomInner, -73.87f, Floor) })
               {
                    SiteKit.Face(geometry, "gap-trim-" + side + "-south", Trim, fromX, bottom, 82.100006f, toX, GapTop, GapSouth);
                    SiteKit.Face(geometry, "gap-trim-" + side + "-north", Trim, fromX, bottom, GapNorth, toX, GapTop, 84.22f);
                    SiteKit.Face(geometry, "gap-trim-" + side + "-head", Trim, fromX, GapTop, 82.100006f, toX, 3.01f, 84.22f);
               }
               return;
          }

          // Stages 2 and 3 show a raw concrete opening with broken stumps, feet, a header, props
          // and rubble. These are built from BackWall and the shared stump widths.
          SiteKit.Face(geometry, "gap-jamb-south", Concrete, RoomWall, 0.726f, GapSouth, RoomInner, GapTop, 82.18f);
          SiteKit.Face(geometry, "gap-jamb-north", Concrete, RoomWall, 0.726f, 84.14001f, RoomInner, GapTop, GapNorth);
          SiteKit.Solid(geometry, "gap-threshold", Concrete, -74.240005f, 0.71500003f, GapSouth, -73.88f, 0.726f, GapNorth);

          float southEdge = 82.18f;
          float northEdge = 84.14001f;
          float postX = -74.06f;
          float[] widths = MotelAnnex.StumpWidths;
          BreakthroughKit.Stump(geometry, "bt-south", in BackWall, southEdge, 1, widths, 1.6f, 2711);
          BreakthroughKit.Stump(geometry, "bt-north", in BackWall, northEdge, -1, widths, 2.1f, 2714);
          BreakthroughKit.Feet(geometry, "bt", in BackWall, southEdge, northEdge, widths.Sum(), 2711);
          BreakthroughKit.Header(geometry, "header", in BackWall, -74.25f, GapTop, 82.060005f, -73.87f, Ceiling, 84.26f, "bt-");
          BreakthroughKit.Post(geometry, "post-south", in BackWall, postX, southEdge + 0.065f, GapTop, "bt-", 0.003f);
          BreakthroughKit.Post(geometry, "post-north", in BackWall, postX, northEdge - 0.065f, GapTop, "bt-", 0.003f);
          Kit.Rubble(state, "bt-rubble", in BackWall, -74.65f, 82.75f, 0.35f, 2711);
     }

     /// <summary>
     /// Wallpaper sits about 0.008 inside the plaster faces. The west wall is split around the
     /// window, and the east wall around the opening.
     /// </summary>
     static void Finish(WorldStateDefinition state, CopyDefinition geometry)
     {
          SiteKit.Face(geometry, "paper-west", Wallpaper, -80.738f, 0.725f, 81.662f, -80.729996f, Ceiling, WindowSouth);
          SiteKit.Face(geometry, "paper-west-north", Wallpaper, -80.738f, 0.725f, WindowNorth, -80.729996f, Ceiling, 86.658005f);
          SiteKit.Face(geometry, "paper-west-low", Wallpaper, -80.738f, 0.725f, WindowSouth, -80.729996f, 1.61f, WindowNorth);
          SiteKit.Face(geometry, "paper-west-high", Wallpaper, -80.738f, WindowTop, WindowSouth, -80.729996f, Ceiling, WindowNorth);
          SiteKit.Face(geometry, "paper-south", Wallpaper, -80.729996f, 0.725f, 81.662f, -74.25f, Ceiling, 81.670006f);
          SiteKit.Face(geometry, "paper-north", Wallpaper, -80.729996f, 0.725f, 86.65f, -74.25f, Ceiling, 86.658005f);
          SiteKit.Face(geometry, "paper-east-south", Wallpaper, East, Floor, 81.662f, -74.232f, Ceiling, GapSouth);
          SiteKit.Face(geometry, "paper-east-north", Wallpaper, East, Floor, GapNorth, -74.232f, Ceiling, 86.658005f);
          SiteKit.Face(geometry, "paper-east-head", Wallpaper, East, GapTop, GapSouth, -74.232f, Ceiling, GapNorth);
          SiteKit.Face(geometry, "carpet", Carpet, West, Floor, South, East, 0.725f, North);
          // The ceiling is added as a BoxDefinition directly so that it can set TileMetres.
          geometry.Boxes.Add(new BoxDefinition
          {
               Id = "paper-ceiling",
               Kind = BoxKind.Face,
               Material = CeilingTiles,
               TileMetres = 2.4f,
               Box = SiteKit.BoundsOf(-80.729996f, 3.29f, 81.670006f, East, 3.2979999f, 86.65f)
          });

          float westX = -80.729996f;
          float southZ = 81.670006f;
          float northZ = 86.65f;
          // Skirting is 0.1 high and 0.012 deep. Its east pieces stop at the trim edges 82.10 and
          // 84.22, leaving the opening free.
          SiteKit.Face(geometry, "skirting-south", Trim, westX, 0.725f, southZ, East, 0.82500005f, southZ + 0.012f);
          SiteKit.Face(geometry, "skirting-north", Trim, westX, 0.725f, northZ - 0.012f, East, 0.82500005f, northZ);
          SiteKit.Face(geometry, "skirting-west", Trim, westX, 0.725f, southZ + 0.012f, westX + 0.012f, 0.82500005f, northZ - 0.012f);
          SiteKit.Face(geometry, "skirting-east-south", Trim, -74.252f, 0.725f, southZ + 0.012f, East, 0.82500005f, 82.100006f);
          SiteKit.Face(geometry, "skirting-east-north", Trim, -74.252f, 0.725f, 84.22f, East, 0.82500005f, northZ - 0.012f);

          // Placed at PropertyPivot + (−6.347, 0, 1.2), which is world (−76.347, 0, 85.2) before
          // the frame's yaw. Unlike Placed copies, it is not visual-only.
          state.Copies.Add(new CopyDefinition
          {
               Id = SwitchId,
               Template = Room + "ModularSwitch",
               Frame = Property,
               At = new LocalPoint(PropertyPivot + new Vector3(-6.347f, 0, 1.2f), PropertyYaw),
               IndependentMesh = true,
               VisualOnly = false,
               Obstacle = false
          });
          // Each lamp links to the switch through "copy:" + SwitchId, so that id must match the
          // switch copy above.
          foreach (var (id, x) in new[] { ("backroom-lamp", -9.69f), ("backroom-lamp-2", -6.36f) })
          {
               var lamp = Placed(id, Room + "Round Ceiling Light", PropertyPivot + new Vector3(x, -0.22500002f, 0.75f), PropertyYaw);
               lamp.LightsOn = true;
               lamp.LightSwitch = "copy:" + SwitchId;
               state.Copies.Add(lamp);
          }

          var extension = new PropertyExtensionDefinition
          {
               Id = ExtensionId,
               PropertyCode = "motelroom",
               GridIndex = GridIndex,
               GridOrigin = GridOrigin
          };
          // Fills every tile of the inclusive ranges, 130 coordinates.
          for (int x = TileXMin; x <= TileXMax; x++)
               for (int y = TileYMin; y <= TileYMax; y++)
                    extension.Tiles.Add(new GridCoordinate(x, y));
          extension.Bounds.Add(SiteKit.BoundsOf(West, 0.42000002f, South, East, Ceiling, North));
          // The west surfaces skip Z 83.28–85.04 around the window. The only east surface lies
          // north of 84.41, clear of the opening and its trim.
          WallSurfaces.Add(extension, "backroom-wall-west", PropertySurfaceFace.West, West, 81.71001f, 83.28f, 0.77000004f, 3.25f);
          WallSurfaces.Add(extension, "backroom-wall-west-north", PropertySurfaceFace.West, West, 85.04f, 86.61f, 0.77000004f, 3.25f);
          WallSurfaces.Add(extension, "backroom-wall-south", PropertySurfaceFace.South, South, -80.689995f, -74.29f, 0.77000004f, 3.25f);
          WallSurfaces.Add(extension, "backroom-wall-north", PropertySurfaceFace.North, North, -80.689995f, -74.29f, 0.77000004f, 3.25f);
          WallSurfaces.Add(extension, "backroom-wall-east-north", PropertySurfaceFace.East, East, 84.41f, 86.61f, 0.77000004f, 3.25f);
          state.PropertyExtensions.Add(extension);
     }

     /// <summary>
     /// Runs for stages 2 to 4. The carve block is an obstacle from −1.5 to 0.25 below the
     /// platform's eastern part. Existing floor is declared on the motel-room side of the opening.
     /// Three probes stand on the platform floor, and one at X -73.3 lies past RoomInner inside the
     /// motel room.
     /// </summary>
     static void Navigation(WorldStateDefinition state)
     {
          state.NavigationAgents.AddRange(new[] { "Humanoid", "Ignore Costs", "Employee" });
          var carve = Kit.Boxes("backroom-carve");
          carve.Obstacle = true;
          SiteKit.Block(carve, "slope-carve", -76.3f, -1.5f, SouthOut, RoomWall, 0.25f, NorthOut);
          state.Copies.Add(carve);
          state.NavigationBounds = SiteKit.BoundsOf(-81.28999f, 0.4f, 81.100006f, -73.75f, 2.5f, 87.21999f);
          state.NavigationExistingFloor.Add(SiteKit.BoundsOf(-73.99f, 0.52000004f, 81.86f, -72.9f, 0.82000005f, 84.46001f));
          state.NavigationProbes.Add(new Vector3(-75f, Floor, 83.2f));
          state.NavigationProbes.Add(new Vector3(-77.5f, Floor, 84.2f));
          state.NavigationProbes.Add(new Vector3(-80.2f, Floor, 86f));
          state.NavigationProbes.Add(new Vector3(-73.3f, Floor, 83.2f));
     }

     /// <summary>
     /// Sections are 2.5 long. The 0.001 keeps an exact multiple from truncating down. For the
     /// south run, length 6.554 gives whole 2 and rest 1.554. Sections are centred at −79.72 and
     /// −77.22, and the partial last one is aligned to end at −75.67. That last section is nudged
     /// 0.004 in cross and height so that it does not coincide with the one it overlaps.
     /// </summary>
     static void FenceRun(WorldStateDefinition state, CopyDefinition geometry, string id, bool alongX, float cross, float start, float end, float railY, bool startPost = true, bool endPost = true)
     {
          int whole = (int)((end - start + 0.001f) / 2.5f);
          float rest = end - start - whole * 2.5f;
          bool partial = rest > 0.05f;
          int count = partial ? whole + 1 : whole;
          for (int i = 0; i < count; i++)
          {
               bool last = i == count - 1;
               float along = (last ? end - 2.5f : start + i * 2.5f) + 1.25f;
               float across = cross + (last && partial ? 0.004f : 0f);
               float y = railY + (last && partial ? 0.004f : 0f);
               Vector3 at = alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
               var rail = Kit.Copy(id + "-rail-" + i, Fence, FencePivot, at, alongX ? 90f : 0f, 1f);
               // FencePost is dropped on a partial last section and on the first section when
               // startPost is false.
               if (last && partial || i == 0 && !startPost)
                    rail.Exclude.Add("FencePost");
               // FencePost.004 stays only on the last section when endPost holds, or on the
               // second-to-last when a partial remainder is at least 1. The south run (rest 1.55)
               // keeps it at i = 1, and the west run (rest 0.48) does not.
               if (last ? !endPost : !partial || i != count - 2 || !(rest >= 1f))
                    rail.Exclude.Add("FencePost.004");
               state.Copies.Add(rail);
          }
          // One block 0.14 thick, from Floor up by GuardHeight, covering the whole run between
          // start and end.
          SiteKit.Block(geometry, id + "-guard",
               alongX ? start : cross - 0.07f, Floor, alongX ? cross - 0.07f : start,
               alongX ? end : cross + 0.07f, Floor + GuardHeight, alongX ? cross + 0.07f : end);
     }

     static void Cut(WorldStateDefinition state, string id, string name, string parent, Bounds area)
     {
          state.Rules.Add(new ObjectRule { Id = id, Name = name, Parent = parent, Side = WorldSide.Both, Effect = ObjectEffect.Cut, Area = area });
     }

     /// <summary>
     /// Used for the lamps. Marks the copy visual-only and not an obstacle, in the property frame.
     /// </summary>
     static CopyDefinition Placed(string id, string template, Vector3 at, float yaw) => new()
     {
          Id = id,
          Template = template,
          Frame = Property,
          At = new LocalPoint(at, yaw),
          IndependentMesh = true,
          VisualOnly = true,
          Obstacle = false
     };
}
