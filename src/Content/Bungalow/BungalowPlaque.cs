/*
 * Once a second of unscaled time, Tick checks that the sunroom expansion's world state is applied
 * and equals "complete". When that holds and no plaque exists, it builds one; when it fails, it
 * destroys the one it holds. Build uses the cached embedded texture and a material template, taken
 * from the URP Lit shader or else from the sunroom frame. It hangs a textured quad in front of a
 * thin cube under a root at a fixed, tilted world pose. A null build is retried at the next check.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Based.Content.Bungalow
{
    // The brass plate that shows the sunroom is finished.
    internal static class BungalowPlaque
    {
        private const string Resource = "Based.Assets.sunroom-plaque.png";
        private const string Name = "Based_SunroomPlaque";
        private const float CheckInterval = 1f;
        private const float Width = 0.2f;
        private const float Height = 0.12f;
        private const float Thickness = 0.006f;

        /// <summary>
        /// The live plaque root, or null. Tick builds only while it is null and destroys it once
        /// the sunroom is no longer complete.
        /// </summary>
        private static GameObject _plate;
        private static Texture2D _texture;
        /// <summary>
        /// Unscaled time of the next check. Starting at 0 makes the first Tick check at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Four failure warnings share this flag, so only the first of them is logged. Nothing here
        /// clears it, not even Reset.
        /// </summary>
        private static bool _missingLogged;

        /// <summary>
        /// Searched only when the URP Lit shader is unavailable. Its first segment matches
        /// SunroomExpansionId.
        /// </summary>
        private const string FramePath = "MapExpansions.based_bungalow_sunroom/Copies/Frame";

        internal static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + CheckInterval;

            // Applied is not enough: the plaque waits for the complete state.
            var finished = MapExpansions.MapExpansionsApi.IsWorldStateApplied(BungalowDefinition.SunroomExpansionId)
                && MapExpansions.MapExpansionsApi.GetWorldState(BungalowDefinition.SunroomExpansionId)
                    == "complete";
            if (!finished)
            {
                if (_plate != null) { Mod.Log("Sunroom plaque removed: the sunroom is not complete on this peer."); foreach (var renderer in _plate.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.Destroy(renderer.sharedMaterial); UnityEngine.Object.Destroy(_plate); }
                _plate = null;
                return;
            }

            if (_plate != null) return;
            // A null result leaves _plate null, so the build is tried again one interval later.
            _plate = Build();
            if (_plate != null) Mod.Log($"Sunroom plaque placed at {At}.");
        }

        private static GameObject Build()
        {
            var texture = LoadTexture();
            // The texture comes first, so a missing image returns before any GameObject is
            // created.
            if (texture == null) return null;

            var shader = Shader.Find("Universal Render Pipeline/Lit");
            var template = shader != null ? new Material(shader) : TemplateMaterial();
            if (template == null) return null;
            if (shader == null)
                Mod.Warn("Sunroom plaque: the URP Lit shader is not loaded; the plate falls back to the frame's material and shows no engraving.");

            var root = new GameObject(Name);
            // The root holds the world position and the 15° X tilt. Children use local values
            // through SetParent(..., false), so both parts tilt with it.
            root.transform.SetPositionAndRotation(At, Quaternion.Euler(Lean));

            var face = GameObject.CreatePrimitive(PrimitiveType.Quad);
            face.name = "Face";
            // CreatePrimitive adds a collider; removing it leaves the plaque purely visual.
            UnityEngine.Object.Destroy(face.GetComponent<Collider>());
            face.transform.SetParent(root.transform, false);
            face.transform.localScale = new Vector3(Width, Height, 1f);
            // The cube spans z ±0.003 (half of Thickness 0.006), so the face at -0.0035 sits
            // 0.0005 in front of the cube's front face rather than inside it.
            face.transform.localPosition = new Vector3(0f, 0f, -0.0035f);
            var plate = new Material(template) { name = "Based_PlaqueBrass", mainTexture = texture };
            // _BaseMap and _BaseColor are URP Lit property names. On a template taken from the
            // frame they apply only if its shader has the same properties.
            plate.SetTexture("_BaseMap", texture);
            plate.SetColor("_BaseColor", new Color(0.62f, 0.6f, 0.56f));
            plate.SetFloat("_Metallic", 0.2f);
            plate.SetFloat("_Smoothness", 0.4f);
            face.GetComponent<MeshRenderer>().sharedMaterial = plate;

            // An edge, so the plate has mass rather than being a picture hung on
            // a wall. The face is a quad and a quad has no thickness.
            var edge = GameObject.CreatePrimitive(PrimitiveType.Cube);
            edge.name = "Plate";
            UnityEngine.Object.Destroy(edge.GetComponent<Collider>());
            edge.transform.SetParent(root.transform, false);
            // Each side grows by 0.004, so the cube is 0.204 × 0.124 and shows a 0.002 rim around
            // the face.
            edge.transform.localScale = new Vector3(Width + 0.004f, Height + 0.004f, Thickness);
            var rim = new Material(template) { name = "Based_PlaqueEdge" };
            rim.SetColor("_BaseColor", new Color(0.35f, 0.27f, 0.1f));
            rim.SetFloat("_Metallic", 0.6f);
            rim.SetFloat("_Smoothness", 0.45f);
            edge.GetComponent<MeshRenderer>().sharedMaterial = rim;

            Mod.Log($"Sunroom plaque uses shader '{template.shader.name}'.");
            if (shader != null) UnityEngine.Object.Destroy(template);
            return root;
        }

        // Only for when the shader cannot be found. The shading then comes from
        // that material, so the plate stays visible but flat.
        private static Material TemplateMaterial()
        {
            var frame = GameObject.Find(FramePath);
            if (frame == null)
            {
                if (!_missingLogged) Mod.Warn($"Sunroom plaque waits: the sunroom frame '{FramePath}' is not in the scene.");
                _missingLogged = true;
                return null;
            }
            // Inactive children are included, and the first non-null shared material wins. Build
            // clones it with new Material, so the frame's own material is left unchanged.
            foreach (var renderer in frame.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.sharedMaterial != null) return renderer.sharedMaterial;
            if (!_missingLogged) Mod.Warn("Sunroom plaque waits: the sunroom frame has no material to clone.");
            _missingLogged = true;
            return null;
        }

        private static Texture2D LoadTexture()
        {
            if (_texture != null) return _texture;
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource);
            if (stream == null)
            {
                if (!_missingLogged) Mod.Warn($"Sunroom plaque skipped: the resource {Resource} is missing.");
                _missingLogged = true;
                return null;
            }
            using var data = new MemoryStream();
            stream.CopyTo(data);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            if (!ImageConversion.LoadImage(texture, data.ToArray(), false))
            {
                if (!_missingLogged) Mod.Warn("Sunroom plaque skipped: its texture could not be decoded.");
                _missingLogged = true;
                // The failed texture is destroyed and nothing is cached, so the next build tries
                // the load again.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            // Keeps Resources.UnloadUnusedAssets from freeing the cached texture between rebuilds.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _texture = texture;
        }

        /// <summary>
        /// Clears the timer so the next Tick checks at once. It drops the plate reference without
        /// destroying the object.
        /// </summary>
        internal static void Reset() { _plate = null; _next = 0f; }
        internal static string Describe()
            => _plate == null ? "plaque absent" : $"plaque at {_plate.transform.position} lean {_plate.transform.eulerAngles}";

        private static readonly Vector3 At = new(-176.285f, -3.83f, 109.240f);
        private static readonly Vector3 Lean = new(15f, 0f, 0f);
    }
}
