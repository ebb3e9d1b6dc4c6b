/*
 * Describes and registers a MapExpansions expansion that adds one dock to the sweatshop property
 * under the dock expansion's "complete" world state. The dock copies dock 0 of the bungalow
 * property as its template and is placed at a fixed point with a 90 degree yaw. Register checks a
 * static flag, so repeat calls return at once, and it throws when the API rejects the definition.
 */
using MapExpansions;
using UnityEngine;

namespace Based.Content.Ming;

/// <summary>Street loading dock behind the Sweatshop, at (-58,-4,148.5).</summary>
public static class MingDock
{
    public const string ExtensionId = "ming-loading-dock";
    public const string DockId = "street-dock";

    private const string TemplateProperty = "bungalow";
    private const int TemplateDock = 0;
    private static readonly Vector3 Position = new(-58f, -4f, 148.5f);
    private const float Yaw = 90f;
    private static bool _registered;

    /// <summary>Registers this once; later calls are ignored. Throws when validation says no.</summary>
    public static void Register()
    {
        if (_registered) return;
        if (!MapExpansionsApi.Register(Create()))
            throw new System.InvalidOperationException("Based could not register the Sweatshop loading dock; inspect the MapExpansions validation errors.");
        // The flag is set only after a successful registration, so a call that throws leaves it
        // false and a later call tries again.
        _registered = true;
    }

    /// <summary>
    /// Builds a new definition object on each call; Register passes the result straight to the API.
    /// </summary>
    public static ExpansionDefinition Create() => new()
    {
        Id = MingDefinition.DockExpansionId,
        DisplayName = "Sweatshop loading dock",
        Version = "1.0.0",
        WorldStates =
        {
            new WorldStateDefinition
            {
                // Matches the "complete" state that the dock upgrade's effect in MingDefinition
                // sets for this expansion id.
                Id = "complete",
                PropertyExtensions =
                {
                    new PropertyExtensionDefinition
                    {
                        Id = ExtensionId,
                        PropertyCode = "sweatshop",
                        Docks =
                        {
                            new PropertyDockDefinition
                            {
                                Id = DockId,
                                Index = 0,
                                TemplatePropertyCode = TemplateProperty,
                                TemplateDockIndex = TemplateDock,
                                At = new LocalPoint(Position, Yaw),
                            },
                        },
                    },
                },
            },
        },
    };
}
