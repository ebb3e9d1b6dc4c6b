namespace Based.Content;

/// <summary>One room of a build's layout, for the path planner: an axis-aligned rectangle on the floor
/// in the site's own local space.</summary>
internal readonly record struct PlanRoom(
    PlanRoomKind Kind, float MinX, float MinZ, float MaxX, float MaxZ, string Label = null);
