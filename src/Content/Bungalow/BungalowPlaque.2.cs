using System;
using System.IO;
using System.Reflection;
using MapExpansions;
using UnityEngine;

namespace Based.Content.Bungalow
{
    /// <summary>
    /// Hangs a brass engraved plaque at the sunroom while the sunroom expansion is complete.
    /// The plaque is built from primitives and uses the URP lit shader, falling back to the
    /// sunroom frame's material when that shader is not loaded.
    /// </summary>
    internal static class BungalowPlaque
    {
        private const string Resource = "Based.Assets.sunroom-plaque.png";
        private const string Name = "Based_SunroomPlaque";

        // Seconds between World State checks for when the plaque should appear or go.
        private const float CheckInterval = 1f;

        private static readonly Vector3 At = new Vector3(-176.285f, -3.83f, 109.24f);

        // The plaque hangs at a slight slope away from the wall at the top.
        private static readonly Vector3 Lean = new Vector3(15f, 0f, 0f);

        // Board size.
        private const float Width = 0.2f;
        private const float Height = 0.12f;
        private const float Thickness = 0.006f;

        // The sunroom frame, whose material is the fallback when the URP Lit shader is missing.
        private const string FramePath = "MapExpansions.based_bungalow_sunroom/Copies/Frame";

        private static GameObject _plate;
        private static Texture2D _texture;
        private static float _next;

        // The resource was found missing or the template material unresolvable, and the
        // flag keeps the waits from being logged every few seconds forever.
        private static bool _missingLogged;

        internal static void Tick()
        {
            // Uses unscaled time so the check keeps running while the game is paused or time scale
            // is zero.
            if (Time.unscaledTime < _next)
            {
                return;
            }

            _next = Time.unscaledTime + CheckInterval;

            // The plaque shows only while the sunroom is complete.
            if (MapExpansionsApi.IsWorldStateApplied(BungalowDefinition.SunroomExpansionId)
                && MapExpansionsApi.GetWorldState(BungalowDefinition.SunroomExpansionId) == "complete")
            {
                // Build returns null until the texture and a material are available, so a failed
                // attempt is simply retried on the next interval.
                if (_plate == null)
                {
                    _plate = Build();
                    if (_plate != null)
                    {
                        Mod.Log("Sunroom plaque placed at " + At + ".");
                    }
                }
            }
            else
            {
                if (_plate != null)
                {
                    Mod.Log("Sunroom plaque removed: the sunroom is not complete on this peer.");
                    foreach (MeshRenderer renderer in _plate.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        UnityEngine.Object.Destroy(renderer.sharedMaterial);
                    }

                    UnityEngine.Object.Destroy(_plate);
                }

                // Unity's overloaded null check also treats a plate destroyed elsewhere as gone.
                // Clearing the field lets the next complete state build a fresh one.
                _plate = null;
            }
        }

        /// <summary>
        /// Builds the plaque, or returns null until its texture and material are available.
        /// </summary>
        private static GameObject Build()
        {
            Texture2D texture = LoadTexture();
            if (texture == null)
            {
                return null;
            }

            // Cloned per part, so the two surfaces do not share one material instance.
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            var material = lit != null
                ? new Material(lit)
                : TemplateMaterial();
            if (material == null)
            {
                return null;
            }

            // Only reached when Build is actually attempted, which stops once a plate exists. The
            // warning repeats only if the plaque is rebuilt.
            if (lit == null)
            {
                Mod.Warn("Sunroom plaque: the URP Lit shader is not loaded; the plate falls back to the frame's material and shows no engraving.");
            }

            var plate = new GameObject(Name);
            plate.transform.SetPositionAndRotation(At, Quaternion.Euler(Lean));

            // Face: a quad showing the engraving, a little proud of the board so the edge
            // of the board reads as a plate.
            var face = GameObject.CreatePrimitive(PrimitiveType.Quad);
            face.name = "Face";
            // Destroy is deferred to the end of the frame. The plaque ends up with no collider, so
            // it takes part in no physics.
            UnityEngine.Object.Destroy(face.GetComponent<Collider>());
            face.transform.SetParent(plate.transform, false);
            face.transform.localScale = new Vector3(Width, Height, 1f);
            // Unity's quad faces local -Z, so it sits on the front of the board. With a half
            // thickness of 0.003 plus a 0.0005 gap, it sits at z = -0.0035, just clear of the
            // board's front face.
            face.transform.localPosition = new Vector3(0f, 0f, -(Thickness / 2f) - 0.0005f);

            var faceMaterial = new Material(material);
            faceMaterial.name = "Based_PlaqueBrass";
            // Both are set so the engraving lands on whichever texture property the shader reads,
            // the template shader included.
            faceMaterial.mainTexture = texture;
            faceMaterial.SetTexture("_BaseMap", texture);

            // The base colour multiplies the texture, dimming the engraving toward brass.
            faceMaterial.SetColor("_BaseColor", new Color(0.62f, 0.60f, 0.56f));

            faceMaterial.SetFloat("_Metallic", 0.2f);
            faceMaterial.SetFloat("_Smoothness", 0.4f);
            face.GetComponent<MeshRenderer>().sharedMaterial = faceMaterial;

            // Edge: the thin board behind the face.
            var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bar.name = "Plate";
            UnityEngine.Object.Destroy(bar.GetComponent<Collider>());
            bar.transform.SetParent(plate.transform, false);
            // Each side is 4 mm larger, giving a 2 mm rim around the face: 0.204 by 0.124.
            bar.transform.localScale = new Vector3(Width + 0.004f, Height + 0.004f, Thickness);

            var barMaterial = new Material(material);
            barMaterial.name = "Based_PlaqueEdge";
            barMaterial.SetColor("_BaseColor", new Color(0.35f, 0.27f, 0.10f));
            barMaterial.SetFloat("_Metallic", 0.6f);
            barMaterial.SetFloat("_Smoothness", 0.45f);
            bar.GetComponent<MeshRenderer>().sharedMaterial = barMaterial;

            Mod.Log("Sunroom plaque uses shader '" + material.shader.name + "'.");

            // The base material only serves as the clone source; the frame's own material is kept.
            if (lit != null)
            {
                UnityEngine.Object.Destroy(material);
            }

            return plate;
        }

        private static Material TemplateMaterial()
        {
            // GameObject.Find only returns active objects, so an inactive sunroom makes the plaque
            // wait.
            var frame = GameObject.Find(FramePath);
            if (frame == null)
            {
                if (!_missingLogged)
                {
                    Mod.Warn("Sunroom plaque waits: the sunroom frame '" + FramePath + "' is not in the scene.");
                }

                _missingLogged = true;
                return null;
            }

            // Searches inactive children too, and takes the first renderer that has a material.
            foreach (MeshRenderer renderer in frame.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.sharedMaterial != null)
                {
                    return renderer.sharedMaterial;
                }
            }

            if (!_missingLogged)
            {
                Mod.Warn("Sunroom plaque waits: the sunroom frame has no material to clone.");
            }

            _missingLogged = true;
            return null;
        }

        /// <summary>Decodes the engraving once and caches it.</summary>
        private static Texture2D LoadTexture()
        {
            if (_texture != null)
            {
                return _texture;
            }

            // GetManifestResourceStream returns null when no resource has this exact name, which
            // includes the default namespace and folder.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                if (stream == null)
                {
                    if (!_missingLogged)
                    {
                        Mod.Warn("Sunroom plaque skipped: the resource " + Resource + " is missing.");
                    }

                    _missingLogged = true;
                    return null;
                }

                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);

                    // Mipmapped and trilinear, with a little anisotropy for the glancing angles.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
                    texture.filterMode = FilterMode.Trilinear;
                    texture.anisoLevel = 4;

                    // markNonReadable false keeps the CPU copy of the pixels.
                    if (!ImageConversion.LoadImage(texture, memory.ToArray(), markNonReadable: false))
                    {
                        if (!_missingLogged)
                        {
                            Mod.Warn("Sunroom plaque skipped: its texture could not be decoded.");
                        }

                        _missingLogged = true;
                        // The texture is not cached on failure, so later ticks retry the load, but
                        // the warning is not logged again.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }

                    // The texture outlives Reset in a static field, so it is kept out of
                    // unused-asset unloading.
                    texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    return _texture = texture;
                }
            }
        }

        /// <summary>
        /// Forgets the plaque between worlds; the decoded texture stays cached.
        /// </summary>
        internal static void Reset()
        {
            // The old plate is not destroyed here, only forgotten. _next is set to 0 so the first
            // Tick in the new world checks at once. _missingLogged stays set, so warnings logged
            // once stay silent.
            _plate = null;
            _next = 0f;
        }

        /// <summary>One line describing the plaque's current state.</summary>
        internal static string Describe()
        {
            return _plate != null
                ? "plaque at " + _plate.transform.position + " lean " + _plate.transform.eulerAngles
                : "plaque absent";
        }
    }
}
