/*
 * Binds one motel staff character to a fixed definition key, leaving everything else to the shared
 * staff base.
 */
using Personnel;

namespace Based.Content.MotelRoom;

/// <summary>
/// In-world wrapper around the shared <see cref="PersonnelNpc"/> base. This class
/// only overrides <see cref="DefId"/> so Motel Vance routes to the right NPC definition.
/// </summary>
public sealed class MotelVanceNpc : PersonnelNpc
{
    /// <summary>
    /// A constant literal, so every instance resolves to the same definition.
    /// </summary>
    protected override string DefId => "based_motel_vance";
}
