using MapExpansions;
using UnityEngine;

namespace Based.Content.StorageUnit;

/// <summary>The Storage Unit's second loading bay, added by the bay upgrade.</summary>
public static class StorageDock
{
    /// <summary>Property code of the Storage Unit.</summary>
    private const string StorageCode = "storageunit";

    /// <summary>Stable extension id.</summary>
    public const string ExtensionId = "storage-second-bay";

    /// <summary>The bay's dock id on its property.</summary>
    public const string DockId = "hall-bay-2";

    /// <summary>Property whose loading dock the second bay copies.</summary>
    private const string TemplateProperty = "barn";

    /// <summary>That dock's index on the template.</summary>
    private const int TemplateDock = 1;

    /// <summary>
    /// Scene path of the existing dock, which the "complete" state shifts by BayOneShift when the
    /// bay is built.
    /// </summary>
    private const string BayOnePath = "Region_Northtown/Storage warehouse/Storage Unit/Loading Dock";

    // Offset the first loading dock moves by.
    private static readonly Vector3 BayOneShift = new(-0.45f, 0f, 1.85f);

    /// <summary>Position of the second bay's dock.</summary>
    private static readonly Vector3 BayTwo = new(-3.95f, 0.1f, 101.95f);

    private const float Yaw = 180f;

    // Offset the employees' idle point moves by.
    private static readonly Vector3 IdlePointShift = new(-0.05f, 0, -6.2f);
    private const string IdlePointPath = "@Properties/StorageUnit/EmployeeIdlePoints/GameObject (2)";
    /// <summary>
    /// Set only after a successful registration: a failed one throws and leaves this false, so a
    /// later call tries again.
    /// </summary>
    private static bool _registered;

    /// <summary>Registers the expansion once.</summary>
    public static void Register()
    {
        if (_registered) return;
        if (!MapExpansionsApi.Register(Create()))
            throw new InvalidOperationException("Based could not register the Storage Unit loading bay; inspect the MapExpansions validation errors.");
        _registered = true;
    }

    /// <summary>Builds the second loading bay extension.</summary>
    public static ExpansionDefinition Create()
    {
        // "complete" is the state the bay upgrade's effect in StorageDefinition switches on, under
        // the expansion id "based_storage_bay".
        var complete = new WorldStateDefinition { Id = "complete" };
        complete.Moves.Add(new() { Id = "bay-1", Path = BayOnePath, Offset = BayOneShift });
        complete.Moves.Add(new() { Id = "idle-point-2", Path = IdlePointPath, Offset = IdlePointShift, Optional = true });
        var extension = new PropertyExtensionDefinition { Id = ExtensionId, PropertyCode = StorageCode };
        // The new dock reuses the template's index 1 as its own index and sits at BayTwo, turned
        // 180 degrees.
        extension.Docks.Add(new() { Id = DockId, Index = TemplateDock, TemplatePropertyCode = TemplateProperty, TemplateDockIndex = TemplateDock, At = new LocalPoint(BayTwo, Yaw) });
        complete.PropertyExtensions.Add(extension);
        return new() { Id = "based_storage_bay", DisplayName = "Storage Unit second loading bay", Version = "0.1.0", Source = null, WorldStates = { complete } };
    }
}
