using UnityEngine;

namespace Based.Content;

/// <summary>
///     Where a hired body goes, and where it is turned to face afterwards.
/// </summary>
/// <remarks>
///     <c>null</c> for <see cref="Faces" /> leaves the facing unset.
/// </remarks>
internal readonly record struct StaffPlace(Vector3 At, Vector3? Faces = null)
{
  /// <summary>
  ///     A bare position, with no facing.
  /// </summary>
  public static implicit operator StaffPlace(Vector3 at) => new(at);
}
