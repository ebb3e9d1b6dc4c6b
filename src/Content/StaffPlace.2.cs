using UnityEngine;

namespace Based.Content;

/// <summary>Where somebody should stand, and (optionally) which way they should look.</summary>
internal readonly record struct StaffPlace(Vector3 At, Vector3? Faces = null)
{
    /// <summary>
    /// Lets a bare position stand in for a StaffPlace, with Faces left null.
    /// </summary>
    public static implicit operator StaffPlace(Vector3 at) => new(at);
}
