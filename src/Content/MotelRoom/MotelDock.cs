/*
 * The motel's loading dock on the turning circle, added by the dock upgrade: a new dock on the
 * motel room's property, copied from the barn's first dock. Register adds the expansion once; Bay
 * is the ground that has to be clear of vehicles before the dock is built.
 */
using MapExpansions;
using UnityEngine;

namespace Based.Content.MotelRoom;

internal static class MotelDock
{
    /// <summary>The expansion the dock upgrade's effect switches to "complete".</summary>
    internal const string ExpansionId = "based_motel_dock";
    private const string ExtensionId = "motel-dock";
    private const string MotelCode = "motelroom";
    private const string TemplateProperty = "barn";
    private const int TemplateDock = 0;

    /// <summary>The dock's ground, the plan's "Loading dock" room from the floor to van height.</summary>
    internal static readonly Bounds Bay = SiteKit.BoundsOf(-61.9f, -0.5f, 81f, -58.8f, 3f, 87.2f);

    /// <summary>The dock stands at the bay's middle and faces the turning circle.</summary>
    private static readonly Vector3 DockAt = new(-60.35f, 0f, 84.1f);
    private const float Yaw = 90f;

    private static bool _registered;

    internal static void Register()
    {
        if (_registered) return;
        if (!MapExpansionsApi.Register(Create()))
            throw new System.InvalidOperationException("Based could not register the motel loading dock; inspect the MapExpansions validation errors.");
        _registered = true;
    }

    internal static ExpansionDefinition Create()
    {
        var complete = new WorldStateDefinition { Id = "complete" };
        var extension = new PropertyExtensionDefinition { Id = ExtensionId, PropertyCode = MotelCode };
        extension.Docks.Add(new() { Id = ExtensionId, Index = 0, TemplatePropertyCode = TemplateProperty, TemplateDockIndex = TemplateDock, At = new LocalPoint(DockAt, Yaw) });
        complete.PropertyExtensions.Add(extension);
        return new() { Id = ExpansionId, DisplayName = "Motel loading dock", Version = "0.1.0", Source = null, WorldStates = { complete } };
    }
}
