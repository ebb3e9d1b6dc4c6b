// Stand-in for the MapExpansions mod library: a small working replacement written from the mod's calls.
// Definitions are plain typed records; MapExpansionsApi keeps the registered expansions, checks and sets
// their world states (a state is applied at once, there is no scene to build), raises WorldStateApplied,
// and keeps the per-peer acknowledgement guards of world-state replication. A state's property extensions
// are laid onto the game's properties: an extension with a grid origin brings a grid of its own, after the
// property's own grids, and each dock is a copy of its template property's dock at the dock's index;
// clearing or changing the state takes them away again.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapExpansions
{
    public enum BoxKind { Block, Collision, Face, Obstacle, Rendered, Solid, Surface, Trim, Visual }
    public enum ObjectEffect { CarveWall, ClearGrass, ClearTerrain, CollisionOnly, Cut, DeletePlants, Destroy, Disable, DisableByConstraint, Hide, HideWithCollision, Paint, PaintLayer, PaintTerrainPath, Remove, ReplaceBlocks, RestoreVegetation, SetInactive }
    public enum WorldSide { Any, Both, Server, Shared, StoryOnly, Survey, Unchanged }
    public enum PropertySurfaceKind { Wall, Ceiling }
    /// <summary>The compass names are the axis names under other names.</summary>
    public enum PropertySurfaceFace
    {
        Back, Bottom, Front, Left, Right, PositiveX, NegativeX, PositiveZ, NegativeZ,
        East = PositiveX, West = NegativeX, North = PositiveZ, South = NegativeZ
    }

    public struct GridCoordinate
    {
        public int X, Y;
        public GridCoordinate(int x, int y) { X = x; Y = y; }
    }

    public struct LocalPoint
    {
        public Vector3 Position;
        public float Yaw;
        public LocalPoint(Vector3 position, float yaw = 0f) { Position = position; Yaw = yaw; }
    }

    public sealed class LocationDefinition
    {
        public string Id;
        public LocalPoint At;
        public LocationDefinition(string id, Vector3 position, float yaw) { Id = id; At = new LocalPoint(position, yaw); }
    }

    public sealed class BoxDefinition
    {
        public string Id { get; set; }
        public BoxKind Kind { get; set; }
        public Bounds Box { get; set; }
        public string Material { get; set; }
        public float TileMetres { get; set; }
    }

    public sealed class CopyDefinition
    {
        public string Id { get; set; }
        public string Template { get; set; }
        public string Resource { get; set; }
        public string Frame { get; set; }
        public LocalPoint At { get; set; }
        public float Scale { get; set; } = 1f;
        public Vector3 Tilt { get; set; }
        public bool IndependentMesh { get; set; }
        public bool OwnMesh { get; set; }
        public bool VisualOnly { get; set; }
        public bool Obstacle { get; set; }
        public bool LightsOn { get; set; }
        public string LightSwitch { get; set; }
        public float LightIntensity { get; set; }
        public float LightRange { get; set; }
        public List<BoxDefinition> Boxes { get; } = new();
        public List<Bounds> Cuts { get; } = new();
        public List<string> Exclude { get; } = new();

        /// <summary>A flat painted sheet between two corners, as a Surface box.</summary>
        public void Panel(Vector3 from, Vector3 to, string material, string id)
        {
            var bounds = new Bounds((from + to) / 2f, Vector3.zero);
            bounds.Encapsulate(from);
            bounds.Encapsulate(to);
            Boxes.Add(new BoxDefinition { Id = id, Kind = BoxKind.Surface, Material = material, TileMetres = 1f, Box = bounds });
        }
    }

    public sealed class ObjectMoveDefinition
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public Vector3 Offset { get; set; }
        public bool Optional { get; set; }
    }

    public sealed class ObjectRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Parent { get; set; }
        public WorldSide Side { get; set; }
        public ObjectEffect Effect { get; set; }
        public Bounds Area { get; set; }
        public string CeilingMaterial { get; set; }
        public string FloorMaterial { get; set; }
        public string FrameMaterial { get; set; }
        public string PaintLayer { get; set; }
        public float PaintStrength { get; set; }
        public float PaintWidth { get; set; }
        public List<Vector2> PaintPath { get; } = new();
        public List<Bounds> Openings { get; } = new();
        public List<(float, string)> Bands { get; } = new();
    }

    public sealed class PropertyDockDefinition
    {
        public string Id { get; set; }
        public int Index { get; set; }
        public string TemplatePropertyCode { get; set; }
        public int TemplateDockIndex { get; set; }
        public LocalPoint At { get; set; }
    }

    public sealed class PropertyFixtureDefinition
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public List<GridCoordinate> Tiles { get; } = new();
    }

    public sealed class PropertySurfaceDefinition
    {
        public string Id { get; set; }
        public string CopyId { get; set; }
        public string BoxId { get; set; }
        public Bounds Bounds { get; set; }
        public PropertySurfaceKind SurfaceType { get; set; }
        public List<PropertySurfaceFace> ValidFaces { get; } = new();
    }

    public sealed class PropertyExtensionDefinition
    {
        public string Id { get; set; }
        public string PropertyCode { get; set; }
        public int GridIndex { get; set; }
        public Vector3 GridOrigin { get; set; }
        public List<Bounds> Bounds { get; } = new();
        public List<GridCoordinate> Tiles { get; } = new();
        public List<PropertyDockDefinition> Docks { get; } = new();
        public List<PropertyFixtureDefinition> Fixtures { get; } = new();
        public List<PropertySurfaceDefinition> Surfaces { get; } = new();
    }

    public sealed class WorldStateDefinition
    {
        public string Id { get; set; }
        public List<CopyDefinition> Copies { get; } = new();
        public List<ObjectMoveDefinition> Moves { get; } = new();
        public List<ObjectRule> Rules { get; } = new();
        public List<PropertyExtensionDefinition> PropertyExtensions { get; } = new();
        public Bounds NavigationBounds { get; set; }
        public List<string> NavigationAgents { get; } = new();
        public List<Bounds> NavigationExistingFloor { get; } = new();
        public List<Vector3> NavigationProbes { get; } = new();
        public List<Bounds> WeatherCover { get; } = new();
    }

    public sealed class ExpansionDefinition
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string Source { get; set; }
        public List<LocationDefinition> Locations { get; } = new();
        public List<WorldStateDefinition> WorldStates { get; } = new();
    }

    public static class MapExpansionsApi
    {
        public static readonly Dictionary<string, ExpansionDefinition> Registered = new();
        private static readonly Dictionary<string, string> States = new();
        private static readonly Dictionary<int, long> RequiredAcks = new();
        public static readonly Dictionary<int, long> Progress = new();

        public static event Action<int> PeerWorldStateRequested;
        public static event Action<string, string> WorldStateApplied;

        /// <summary>Takes an expansion whose id is new and whose world states have distinct ids.</summary>
        public static bool Register(ExpansionDefinition definition)
        {
            if (definition == null || string.IsNullOrEmpty(definition.Id) || Registered.ContainsKey(definition.Id)) return false;
            if (definition.WorldStates.Any(s => string.IsNullOrEmpty(s.Id)) || definition.WorldStates.Select(s => s.Id).Distinct().Count() != definition.WorldStates.Count) return false;
            Registered[definition.Id] = definition;
            return true;
        }

        /// <summary>Sets a registered expansion to one of its states ("none" or null clears it).</summary>
        public static bool TrySetWorldState(string expansionId, string stateId, out string error)
        {
            error = null;
            if (!Registered.TryGetValue(expansionId ?? "", out var definition)) { error = "unknown expansion " + expansionId; return false; }
            var state = definition.WorldStates.FirstOrDefault(s => s.Id == stateId);
            if (state == null && !string.IsNullOrEmpty(stateId) && stateId != "none") { error = "unknown world state " + stateId + " of " + expansionId; return false; }
            if (Undo.Remove(expansionId, out var undo)) undo();
            if (state == null) States.Remove(expansionId);
            else { States[expansionId] = stateId; Undo[expansionId] = ApplyExtensions(expansionId, state); }
            WorldStateApplied?.Invoke(expansionId, stateId);
            return true;
        }

        private static readonly Dictionary<string, Action> Undo = new();

        /// <summary>Lays the state's grids and docks onto the game's properties; returns what takes them away.</summary>
        private static Action ApplyExtensions(string expansionId, WorldStateDefinition state)
        {
            static Il2CppScheduleOne.Property.Property PropertyOf(string code) => Il2CppScheduleOne.Property.Property.Properties.ToArray().FirstOrDefault(p => p != null && p.PropertyCode == code);
            var undo = new List<Action>();
            foreach (var extension in state.PropertyExtensions)
            {
                var property = PropertyOf(extension.PropertyCode);
                if (property == null) continue;
                if (extension.GridOrigin != Vector3.zero)
                {
                    var guid = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("mapexpansions/" + expansionId + "/grid/" + extension.Id)));
                    var grid = new Il2CppScheduleOne.Tiles.Grid { GUID = guid };
                    property.Grids.Add(grid);
                    undo.Add(() => property.Grids.Remove(grid));
                }
                foreach (var dock in extension.Docks)
                {
                    var template = PropertyOf(dock.TemplatePropertyCode);
                    if (template == null || dock.TemplateDockIndex >= template.LoadingDocks.Length) continue;
                    var copy = UnityEngine.Object.Instantiate(template.LoadingDocks[dock.TemplateDockIndex]);
                    copy.name = dock.Id;
                    copy.transform.SetParent(property.transform, false);
                    copy.transform.SetPositionAndRotation(dock.At.Position, Quaternion.Euler(0f, dock.At.Yaw, 0f));
                    var before = property.LoadingDocks;
                    var docks = new Il2CppScheduleOne.Property.LoadingDock[Math.Max(before.Length, dock.Index + 1)];
                    Array.Copy(before, docks, before.Length);
                    docks[dock.Index] = copy;
                    property.LoadingDocks = docks;
                    undo.Add(() => { UnityEngine.Object.Destroy(copy.gameObject); property.LoadingDocks = before; });
                }
            }
            return () => { for (int i = undo.Count - 1; i >= 0; i--) undo[i](); };
        }

        public static string GetWorldState(string expansionId) => States.TryGetValue(expansionId ?? "", out var state) ? state : null;

        /// <summary>States are applied when set, so a registered expansion is always applied.</summary>
        public static bool IsWorldStateApplied(string expansionId) => Registered.ContainsKey(expansionId ?? "");

        public static bool RequirePeerWorldStateAck(int peer, long revision) { RequiredAcks[peer] = revision; return true; }

        public static bool ConfirmPeerWorldStateAck(int peer, long revision)
        {
            if (!RequiredAcks.TryGetValue(peer, out long required) || revision < required) return false;
            RequiredAcks.Remove(peer);
            return true;
        }

        public static bool ReportPeerWorldStateProgress(int peer, long revision) { Progress[peer] = revision; return true; }

        /// <summary>What the add-on does when a peer joins: asks the mod for that peer's world state.</summary>
        public static void RequestPeerWorldState(int peer) => PeerWorldStateRequested?.Invoke(peer);
    }
}
