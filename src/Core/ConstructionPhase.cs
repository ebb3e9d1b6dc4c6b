namespace Based.Core;

/// <summary>
/// One stage of a multi-stage construction, due after a number of sleep cycles and marked
/// ready by its own world state.
/// </summary>
public sealed record ConstructionPhase(
    string Id,
    int AfterSleepCycles,
    string WorldStateId,
    bool OpenToRain = false);
