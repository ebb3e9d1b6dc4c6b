/*
 * Describes a MapExpansions expansion that adds a street dock to the "sweatshop" property in the
 * expansion's "complete" world state, and registers it with MapExpansions. The dock copies dock 0
 * of the "bungalow" property and is placed at a fixed local position and yaw. Create returns a new
 * definition on each call; Register uses it once.
 */
using MapExpansions;

using UnityEngine;

namespace Based.Content.Ming;

/// <summary>
/// The Sweatshop's yard, behind the roll-up door.
/// </summary>
public static class MingDock
{
    /// <summary>
    /// The property extension's id.
    /// </summary>
    public const string ExtensionId = "ming-loading-dock";

    public const string DockId = "street-dock";
    private const string TemplateProperty = "bungalow";
    private const int TemplateDock = 0;

    /// <summary>
    /// Where the dock sits.
    /// </summary>
    private static readonly Vector3 Position = new(-58f, -4f, 148.5f);

    private const float Yaw = 90f;

    /// <summary>
    /// Set only after MapExpansions accepts the definition, so later calls return without
    /// registering again.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Registers the dock once.
    /// </summary>
    public static void Register()
    {
        if (_registered) return;
        // A false result means MapExpansions rejected the definition. Throwing leaves _registered
        // false, so the next Register call builds and submits it again.
        if (!MapExpansionsApi.Register(Create()))
            throw new InvalidOperationException(
                "Based could not register the Sweatshop loading dock; inspect the MapExpansions validation errors.");
        _registered = true;
    }

    /// <summary>
    /// The dock spot for the built Sweatshop.
    /// </summary>
    public static ExpansionDefinition Create() =>
        new()
        {
            Id = MingDefinition.DockExpansionId,
            DisplayName = "Sweatshop loading dock",
            Version = "1.0.0",
            Source = null,
            WorldStates =
            {
                new WorldStateDefinition
                {
                    // Matches the "complete" state named by the dock upgrade's world-state effect
                    // in MingDefinition.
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
