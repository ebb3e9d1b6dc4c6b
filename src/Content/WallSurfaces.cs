/*
 * Builds a thin PropertySurfaceDefinition box against one face of a wall and adds it to a
 * PropertyExtensionDefinition's Surfaces, marked as a wall and limited to that face.
 */
using MapExpansions;
using UnityEngine;

namespace Based.Content
{
    /// <summary>
    /// Paintable wall runs: a <see cref="PropertySurfaceDefinition"/> on one face
    /// of a wall.
    ///
    /// The box stands slightly proud of the wall's face and reaches a little into
    /// it. The run spans from <c>from</c> to <c>to</c> along the side's lateral
    /// axis, which is Z on a wall facing along X and X on a wall facing along Z.
    /// Each surface accepts a single face, so a wall gets one call per side.
    /// </summary>
    internal static class WallSurfaces
    {
        // How far the box stands proud of the wall's face.
        private const float Proud = 0.005f;

        // How far the box reaches into the wall.
        private const float Depth = 0.05f;

        /// <summary>
        /// Adds a wall surface for <paramref name="face"/> at <paramref name="plane"/>,
        /// spanning <paramref name="from"/> to <paramref name="to"/> and
        /// <paramref name="bottom"/> to <paramref name="top"/>.
        /// </summary>
        public static void Add(
            PropertyExtensionDefinition extension,
            string id,
            PropertySurfaceFace face,
            float plane,
            float from,
            float to,
            float bottom,
            float top)
        {
            // Positive faces push the box toward +X or +Z. For PositiveX at plane 3, outer is
            // 3.005 and inner 2.95, so the box spans 2.95 to 3.005 in X; NegativeX mirrors this to
            // 2.995 to 3.05.
            float sign = face is PropertySurfaceFace.PositiveX or PropertySurfaceFace.PositiveZ ? 1f : -1f;

            float outer = plane + (sign * Proud);
            float inner = plane - (sign * Depth);

            // X faces take their thickness on X and run along Z; Z faces do the reverse.
            bool across = face is PropertySurfaceFace.PositiveX or PropertySurfaceFace.NegativeX;

            // from and to are sorted, so the run may be given in either direction; bottom and top
            // are used as given.
            Vector3 min = across
                ? new(Mathf.Min(outer, inner), bottom, Mathf.Min(from, to))
                : new(Mathf.Min(from, to), bottom, Mathf.Min(outer, inner));

            Vector3 max = across
                ? new(Mathf.Max(outer, inner), top, Mathf.Max(from, to))
                : new(Mathf.Max(from, to), top, Mathf.Max(outer, inner));

            Bounds box = default;
            box.SetMinMax(min, max);

            PropertySurfaceDefinition surface = new()
            {
                Id = id,
                Bounds = box,
                SurfaceType = PropertySurfaceKind.Wall
            };

            // Cleared first so the surface accepts only the given face.
            surface.ValidFaces.Clear();
            surface.ValidFaces.Add(face);

            extension.Surfaces.Add(surface);
        }
    }
}
