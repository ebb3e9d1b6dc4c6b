/*
 * Replaces every material slot of a renderer with a single material for a chosen cursed look, and
 * can later put the original materials and mesh back. TryApply first tries the matching shader
 * from the embedded bundle, which EnsureLoaded reads once on first need. When that shader is
 * absent or a fallback is forced, it builds a Lit material or a copy of the prop's own material,
 * and for the breathing and noisy looks it swaps in a private mesh copy. Each applied look is kept
 * as an Applied record in the shared Active list, which Release, ModeOf and Tick all search. Tick
 * runs every frame from a persistent CursedLookDriver that is created when the first fallback look
 * is applied, and it animates only fallback records.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using S1API.AssetBundles;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;

namespace Based.Runtime;

/// <summary>
/// Gives a prop a cursed look. Each of the five looks uses a shader from the bundle embedded in
/// this build. When that shader is missing, a script-driven fallback on a vanilla material is used instead.
/// </summary>
internal static class CursedShaders
{
    /// <summary>Manifest resource name of the bundle the build embeds.</summary>
    private const string BundleResource = "Based.Assets.Bundles.cursedlooks";

    /// <summary>
    /// Looked up with Shader.Find for the fallback; _BaseMap, _BaseColor and _Smoothness are the
    /// property names the fallback writes on it.
    /// </summary>
    private const string VanillaShader = "Universal Render Pipeline/Lit";

    /// <summary>
    /// Seconds between jitter steps, so eight steps a second. Drive and JitterMesh also divide time
    /// by it to number the steps, so a step's noise stays the same for its whole 0.125 s.
    /// </summary>
    private const float JitterStep = 0.125f;

    /// <summary>The shader a look uses and the colour it falls back to.</summary>
    private sealed class LookInfo
    {
        public readonly string ShaderName;
        /// <summary>
        /// When set, CopyLook carries the prop's own texture over to the new material.
        /// </summary>
        public readonly bool KeepTexture;
        /// <summary>
        /// When set, the prop's own colour wins over FallbackColour, provided its material has
        /// _BaseColor or _Color.
        /// </summary>
        public readonly bool KeepColour;
        public readonly Color FallbackColour;

        public LookInfo(string shaderName, bool keepTexture, bool keepColour, Color fallbackColour)
        {
            ShaderName = shaderName;
            KeepTexture = keepTexture;
            KeepColour = keepColour;
            FallbackColour = fallbackColour;
        }
    }

    // Indexed by CursedLook.
    private static readonly LookInfo[] Looks =
    {
        new("Based/Cursed/Breathe", true, true, new Color(0.62f, 0.5f, 0.44f)),
        new("Based/Cursed/Eyes", false, false, new Color(0.3f, 0.2f, 0.17f)),
        new("Based/Cursed/FalseWindow", true, true, new Color(0.1f, 0.12f, 0.17f)),
        new("Based/Cursed/Corner", true, true, new Color(0.22f, 0.17f, 0.12f)),
        new("Based/Cursed/FleshNoise", false, false, new Color(0.72f, 0.4f, 0.35f)),
    };

    /// <summary>The loaded shader per look; the entry stays null when it was not in the bundle.</summary>
    private static readonly Shader[] Shaders = new Shader[Looks.Length];

    /// <summary>
    /// Set before the load is attempted, so a bundle that failed or was absent is not tried again
    /// and the looks stay on their fallbacks for the session.
    /// </summary>
    private static bool _loadTried;
    /// <summary>
    /// Keys are shader names, so each look's missing-shader warning and the vanilla-shader warning
    /// appear at most once, however many renderers ask.
    /// </summary>
    private static readonly HashSet<string> Warned = new();

    /// <summary>
    /// One active look: the renderer, its original materials, the material we put on it and, for the
    /// fallback, the mesh of its own that is jittered.
    /// </summary>
    private sealed class Applied
    {
        public Renderer Renderer = null!;
        public CursedLook Look;
        /// <summary>
        /// The renderer's slots as they were before the look, which Dispose restores; empty when
        /// the renderer had none.
        /// </summary>
        public Material[] Originals = { };
        /// <summary>
        /// The single material placed in every slot; Dispose destroys it.
        /// </summary>
        public Material? Own;
        /// <summary>
        /// True when the bundle shader drives the look; Tick skips such records.
        /// </summary>
        public bool UsesShader;
        /// <summary>
        /// Set only for Breathe and FleshNoise with a readable mesh; null means no vertex jitter
        /// and no mesh to restore.
        /// </summary>
        public MeshFilter? Filter;
        public Mesh? OriginalMesh;
        public Mesh? OwnMesh;
        /// <summary>
        /// Rest positions of the mesh copy, taken once so that each jitter step offsets from the
        /// rest pose and not from the previous step.
        /// </summary>
        public Vector3[]? BaseVertices;
        public Vector3[]? Normals;
        /// <summary>
        /// Time of the next jitter step; it starts at zero, so the first Tick always steps.
        /// </summary>
        public float NextJitter;
        /// <summary>
        /// Set after Drive throws; the record stays in Active and keeps its material but is no
        /// longer animated.
        /// </summary>
        public bool Broken;
    }

    /// <summary>
    /// Every applied look, shader and fallback alike; Find scans it linearly, and Tick removes
    /// records whose renderer has been destroyed.
    /// </summary>
    private static readonly List<Applied> Active = new();
    /// <summary>
    /// The persistent object carrying CursedLookDriver; null until the first fallback look, and
    /// null again if starting it failed.
    /// </summary>
    private static GameObject? _driver;

    /// <summary>Puts our look on the renderer instead of its own materials; forceFallback skips the shader.</summary>
    internal static bool TryApply(Renderer renderer, CursedLook look, bool forceFallback = false)
    {
        if (renderer == null)
        {
            Mod.Warn($"cursed {look}: no renderer to apply the look to.");
            return false;
        }

        try
        {
            // One look per renderer; a new look replaces an older one.
            Release(renderer);

            // A CursedLook outside 0 to 4 throws here; the catch below turns that into a false
            // result.
            LookInfo info = Looks[(int)look];
            // sharedMaterial is the first slot, and it is the only source for colour and texture,
            // so the other slots' looks are not copied.
            Material? source = renderer.sharedMaterial;
            // A forced fallback never calls ShaderFor, so the bundle is not loaded on its account.
            Shader? shader = forceFallback ? null : ShaderFor(look);

            if (forceFallback)
            {
                // Uses the same key as ShaderFor's warning, so only one of the two messages
                // appears per look.
                WarnOnce(info.ShaderName,
                    $"cursed {look}: fallback forced, the shader '{info.ShaderName}' is not used.");
            }

            // The originals are copied before the slots are replaced, because Dispose restores
            // from this copy.
            var applied = new Applied
            {
                Renderer = renderer,
                Look = look,
                Originals = CopyMaterials(renderer),
            };

            // BuildFallbackMaterial also fills the mesh fields of applied, which is why the record
            // exists before the material does.
            Material? own = shader != null
                ? BuildShaderMaterial(shader, source, look)
                : BuildFallbackMaterial(source, look, applied);
            // Only the fallback returns null, when there is neither the Lit shader nor a source
            // material; Release has already removed any earlier look, so the renderer keeps its
            // current materials.
            if (own == null)
                return false;

            applied.Own = own;
            applied.UsesShader = shader != null;

            // One slot per original material, with a minimum of one, so a renderer that had no
            // materials still shows the look. Example: three originals give three slots that all
            // hold own.
            var array = new Il2CppReferenceArray<Material>(Math.Max(1, applied.Originals.Length));
            for (var i = 0; i < array.Length; i++)
                array[i] = own;
            renderer.sharedMaterials = array;

            // Shader looks are listed too, so that Release and ModeOf can find them, but only
            // fallback looks need the driver.
            Active.Add(applied);
            if (!applied.UsesShader)
                EnsureDriver();

            return true;
        }
        catch (Exception ex)
        {
            Mod.Error($"cursed {look}: could not apply the look to '{renderer.name}': {ex}");
            return false;
        }
    }

    /// <summary>Name of what drives the look: the shader, fallback, or none.</summary>
    internal static string ModeOf(Renderer renderer)
    {
        Applied? applied = Find(renderer);
        if (applied == null)
            return "none";
        return applied.UsesShader ? Looks[(int)applied.Look].ShaderName : "fallback";
    }

    /// <summary>Takes the look off the renderer and gives it back what it had.</summary>
    internal static void Release(Renderer renderer)
    {
        Applied? applied = Find(renderer);
        if (applied == null)
            return;

        // Out of the list first: the driver must not run a dying look while it is being taken down.
        _ = Active.Remove(applied);
        // restore: true puts back the original slots and mesh and re-enables the renderer before
        // the look's own material and mesh are destroyed.
        Dispose(applied, restore: true);
    }

    private static Shader? ShaderFor(CursedLook look)
    {
        // Loads the bundle on the first call only; later calls just read the Shaders array.
        EnsureLoaded();
        Shader? shader = Shaders[(int)look];
        // Unity's equality also treats a destroyed shader as null, so this branch covers both a
        // shader that was never found and one that was unloaded after loading.
        if (shader == null)
        {
            var name = Looks[(int)look].ShaderName;
            // The C# reference test ignores Unity's destroyed-object equality, so it is true only
            // when the array still holds a shader object that has been destroyed.
            var loaded = shader is not null;
            WarnOnce(name, $"cursed {look}: shader '{name}' is not available" + (loaded ? " (it was loaded and has been unloaded since)" : "") + ", using the script-driven fallback.");
        }
        return shader;
    }

    /// <summary>Loads our bundle once through S1API's AssetLoader and keeps the five shaders.</summary>
    private static void EnsureLoaded()
    {
        if (_loadTried)
            return;
        _loadTried = true;

        try
        {
            Assembly assembly = typeof(CursedShaders).Assembly;
            // A resource that is not in the assembly ends the load here with its own warning.
            if (assembly.GetManifestResourceInfo(BundleResource) == null)
            {
                Mod.Warn($"cursed shaders: the bundle '{BundleResource}' is not embedded in this build (Assets/Bundles/cursedlooks missing at build time); all looks use their fallback.");
                return;
            }

            var bundle = AssetLoader.GetAssetBundleFromStream(BundleResource, assembly);
            // A null result from LoadAllAssets is treated as an empty array.
            Shader[] all = bundle.LoadAllAssets<Shader>() ?? [];

            var loaded = new List<string>();
            foreach (Shader s in all)
            {
                if (s == null)
                    continue;

                // Each shader is matched by full name against every look. A shader matching no
                // look is ignored, and when two share a name, the last supported one wins.
                for (var i = 0; i < Looks.Length; i++)
                {
                    if (s.name != Looks[i].ShaderName)
                        continue;

                    // An unsupported shader leaves its entry null, so that look falls back.
                    if (!s.isSupported)
                    {
                        Mod.Warn($"cursed shaders: '{s.name}' loaded but this GPU or pipeline does not support it.");
                        continue;
                    }

                    // Kept through unloads of unused assets.
                    s.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    Shaders[i] = s;
                    loaded.Add(s.name);
                }
            }

            // Counts only the shaders that were kept, so a bundle holding only unsupported or
            // unrelated shaders takes the warning branch.
            if (loaded.Count > 0)
                Mod.Log($"cursed shaders: bundle loaded, shaders {string.Join(", ", loaded)}.");
            else
                Mod.Warn("cursed shaders: the bundle loaded but holds none of the five shaders; all looks use their fallback.");
        }
        catch (Exception ex)
        {
            // Entries of Shaders that were filled before an exception stay in place.
            Mod.Warn($"cursed shaders: the bundle '{BundleResource}' did not load ({ex.Message}); all looks use their fallback.");
        }
    }

    private static void WarnOnce(string key, string message)
    {
        // HashSet.Add returns false for a key seen before, which suppresses the repeat.
        if (Warned.Add(key))
            Mod.Warn(message);
    }

    /// <summary>Our own copy of the original materials: the array is copied, the materials themselves are kept.</summary>
    private static Material[] CopyMaterials(Renderer renderer)
    {
        Il2CppReferenceArray<Material>? source = renderer.sharedMaterials;
        // A null slot array gives an empty copy.
        var copy = new Material[source == null ? 0 : source.Length];
        for (var i = 0; i < copy.Length; i++)
            copy[i] = source![i];
        return copy;
    }

    private static Material BuildShaderMaterial(Shader shader, Material? source, CursedLook look)
    {
        LookInfo info = Looks[(int)look];
        var own = new Material(shader) { name = "Based_Cursed_" + look };

        // The bundle shaders read the prop's texture and colour through _MainTex and _Color.
        CopyLook(source, own, info, "_MainTex", "_Color");

        // FalseWindow's shader is switched to texture mode only when the prop actually has a
        // texture; otherwise _UseTexture keeps the shader's default.
        if (look == CursedLook.FalseWindow && info.KeepTexture && source != null && ReadTexture(source) != null)
            own.SetFloat("_UseTexture", 1f);

        return own;
    }

    /// <summary>Vanilla material when the shader is not there: self-lit, the animation is done by the driver.</summary>
    private static Material? BuildFallbackMaterial(Material? source, CursedLook look, Applied applied)
    {
        LookInfo info = Looks[(int)look];

        // Shader.Find returns null when the Lit shader is not loaded, which selects one of the two
        // branches below.
        Shader? lit = Shader.Find(VanillaShader);

        Material own;
        if (lit != null)
        {
            own = new Material(lit) { name = "Based_CursedFallback_" + look };
            CopyLook(source, own, info, "_BaseMap", "_BaseColor");
            // Low smoothness keeps the surface dull, and the _EMISSION keyword turns on the
            // emission that Drive animates through _EmissionColor.
            own.SetFloat("_Smoothness", 0.1f);
            own.EnableKeyword("_EMISSION");
        }
        else if (source != null)
        {
            WarnOnce(VanillaShader, $"cursed {look}: the vanilla shader 'Universal Render Pipeline/Lit' is not loaded; the fallback drives a copy of the renderer's own material.");
            // The copy keeps the source shader and its properties; Drive still writes _BaseMap
            // offsets and _EmissionColor to it.
            own = new Material(source) { name = "Based_CursedFallback_" + look };
        }
        else
        {
            Mod.Warn($"cursed {look}: no vanilla shader 'Universal Render Pipeline/Lit' and no source material; nothing to apply.");
            return null;
        }

        // Only the breathing and noisy looks move their surface: that needs the mesh filter.
        applied.Filter = look == CursedLook.Breathe || look == CursedLook.FleshNoise
            ? applied.Renderer.GetComponent<MeshFilter>()
            : null;

        // PrepareMesh may clear Filter again when the mesh is missing or unreadable.
        if (applied.Filter != null)
        {
            PrepareMesh(applied);
        }
        else if (look == CursedLook.Breathe || look == CursedLook.FleshNoise)
        {
            Mod.Warn($"cursed {look}: '{applied.Renderer.name}' has no MeshFilter, the fallback skips the vertex jitter.");
        }

        return own;
    }

    private static void CopyLook(Material? source, Material target, LookInfo info, string textureProperty, string colourProperty)
    {
        // Example: for Eyes, KeepColour is false, so the target always gets FallbackColour; for
        // Breathe, a prop whose material has _BaseColor keeps its own colour.
        Color colour = info.FallbackColour;
        if (source != null && info.KeepColour)
        {
            // _BaseColor is tried before _Color, so a material with both gives its _BaseColor.
            if (source.HasProperty("_BaseColor"))
                colour = source.GetColor("_BaseColor");
            else if (source.HasProperty("_Color"))
                colour = source.GetColor("_Color");
        }
        target.SetColor(colourProperty, colour);

        // Without a source texture, the target keeps the texture its shader starts with.
        if (source != null && info.KeepTexture)
        {
            Texture? texture = ReadTexture(source);
            if (texture != null)
                target.SetTexture(textureProperty, texture);
        }
    }

    private static Texture? ReadTexture(Material source)
    {
        // Prefers _BaseMap over _MainTex; returns null when the material has neither.
        if (source.HasProperty("_BaseMap"))
            return source.GetTexture("_BaseMap");
        return source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
    }

    /// <summary>Gives the renderer's filter a mesh of its own to jitter and remembers the original for the restore.</summary>
    private static void PrepareMesh(Applied applied)
    {
        MeshFilter filter = applied.Filter!;
        Mesh? source = filter.sharedMesh;
        // Vertex arrays of a non-readable mesh cannot be read or written from script; clearing
        // Filter turns the jitter off for this record.
        if (source == null || !source.isReadable)
        {
            Mod.Warn($"cursed {applied.Look}: the mesh of '{applied.Renderer.name}' is missing or not readable, the fallback skips the vertex jitter.");
            applied.Filter = null;
            return;
        }

        // The shared original is only remembered and never changed, so other objects using the
        // same mesh never see the jitter.
        applied.OriginalMesh = source;
        applied.OwnMesh = UnityEngine.Object.Instantiate(source);
        applied.OwnMesh.name = source.name + "_cursed";
        // Both arrays are snapshots taken once; the normals are not recalculated later, so the
        // pushes follow the rest-pose normals.
        applied.BaseVertices = applied.OwnMesh.vertices;
        applied.Normals = applied.OwnMesh.normals;
        filter.sharedMesh = applied.OwnMesh;
    }

    private static void EnsureDriver()
    {
        // Only one driver exists, and later fallback looks share it.
        if (_driver != null)
            return;

        try
        {
            _driver = new GameObject("BasedCursedLooks");
            // DontDestroyOnLoad keeps the driver, and with it the fallback animation, alive across
            // scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_driver);
            _ = _driver.AddComponent<CursedLookDriver>();
            Mod.Log("cursed shaders: fallback driver started.");
        }
        catch (Exception ex)
        {
            Mod.Error($"cursed shaders: the fallback driver could not start, fallback looks stay still: {ex}");

            // Removes a half-built object; with _driver null again, the next fallback look tries
            // to start it once more.
            if (_driver != null)
                UnityEngine.Object.Destroy(_driver);
            _driver = null;
        }
    }

    /// <summary>Per-frame work of the fallback looks: emission, offsets, toggles and the step-capped vertex jitter.</summary>
    internal static void Tick()
    {
        // One time value serves the whole pass, so every fallback look in a frame uses the same
        // step number.
        var time = UnityEngine.Time.time;

        // Walks backward so that RemoveAt does not skip the record after a removed one.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            Applied applied = Active[i];
            // A destroyed renderer compares equal to null. There is nothing to restore, but the
            // look's material and mesh copies are still destroyed.
            if (applied.Renderer == null)
            {
                Active.RemoveAt(i);
                Dispose(applied, restore: false);
                continue;
            }

            // Broken records are skipped but kept, so the same exception is not logged every
            // frame.
            if (applied.UsesShader || applied.Broken)
                continue;

            try
            {
                Drive(applied, time);
            }
            catch (Exception ex)
            {
                // One broken renderer must not stop the pass or spam every frame.
                applied.Broken = true;
                Mod.Error($"cursed {applied.Look}: the fallback on '{applied.Renderer.name}' stopped: {ex}");
            }
        }
    }

    private static void Drive(Applied applied, float time)
    {
        Material own = applied.Own!;
        // Example: at time 1.0 with NextJitter 0.9, a step happens and NextJitter becomes 1.125;
        // frames before then are not steps.
        var step = time >= applied.NextJitter;
        if (step)
            applied.NextJitter = time + JitterStep;
        // One deterministic wobble per step.
        var wobble = Mathf.Abs(Mathf.Sin(Mathf.Floor(time / JitterStep) * 12.9898f));

        // wobble lies between 0 and 1 and changes only when time/JitterStep crosses a whole
        // number. At times 1.30 and 1.36 the step number is 10 both times, so the value is the
        // same.
        switch (applied.Look)
        {
            case CursedLook.Breathe:
            {
                // The warm surface swells and ebbs and the mesh does not stand still.
                SetEmission(own, new Color(0.35f, 0.08f, 0.06f) * (0.5f + 0.5f * Mathf.Sin(time * 0.9f)));
                // The emission factor 0.5 + 0.5·sin runs from 0 to 1 with a period of about seven
                // seconds (2π/0.9); the mesh moves only on steps, at most 0.03 units along each
                // normal.
                if (step)
                    JitterMesh(applied, time, 0.03f, breathe: true);
                break;
            }
            case CursedLook.Eyes:
            {
                // Scrolls _BaseMap continuously by 0.05 and 0.02 UV units per second, while the
                // glow pulses faster than Breathe's.
                own.SetTextureOffset("_BaseMap", new Vector2(time * 0.05f, time * 0.02f));
                SetEmission(own, new Color(0.45f, 0.4f, 0.06f) * (0.5f + 0.5f * Mathf.Sin(time * 1.7f)));
                break;
            }
            case CursedLook.FalseWindow:
            {
                // The outside creeps past and its light flickers.
                own.SetTextureOffset("_BaseMap", new Vector2(time * 0.03f, time * 0.012f));
                // Brightness stays between 0.6 and 1 of the colour and changes only once per step.
                SetEmission(own, new Color(0.18f, 0.24f, 0.34f) * (0.6f + 0.4f * wobble));
                break;
            }
            // Corner does no material work; it only toggles the renderer, and Dispose re-enables
            // it on release.
            case CursedLook.Corner:
            {
                // Out of the corners of our eyes only, and then not always.
                applied.Renderer.enabled = SeenAtEdge(applied.Renderer, wobble);
                break;
            }
            case CursedLook.FleshNoise:
            {
                // Everything here changes only on steps: the texture offset jumps, the emission
                // level equals wobble, and the mesh jitters by at most 0.008.
                if (step)
                {
                    own.SetTextureOffset("_BaseMap", new Vector2(wobble, Mathf.Abs(Mathf.Sin(time * 91.7f))));
                    SetEmission(own, new Color(0.5f, 0.2f, 0.18f) * wobble);
                    JitterMesh(applied, time, 0.008f, breathe: false);
                }
                break;
            }
        }
    }

    private static void SetEmission(Material material, Color colour) => material.SetColor("_EmissionColor", colour);

    /// <summary>
    /// Moves every vertex along its own normal; breathe uses a position-derived pulse, flesh noise
    /// hashes the step and the index.
    /// </summary>
    private static void JitterMesh(Applied applied, float time, float amplitude, bool breathe)
    {
        // Records without a prepared mesh copy return here, so calls for renderers without a
        // usable filter do nothing.
        Mesh? mesh = applied.OwnMesh;
        Vector3[]? basePositions = applied.BaseVertices;
        Vector3[]? normals = applied.Normals;
        if (mesh == null || basePositions == null || normals == null)
            return;

        // A new array is made each step; the base array is never written, which keeps the rest
        // pose intact.
        var moved = new Vector3[basePositions.Length];
        for (var i = 0; i < moved.Length; i++)
        {
            // Breathe's phase depends on position, so a wave travels over the mesh. Flesh noise
            // uses the step number and vertex index, so neighbouring vertices move independently
            // and each pose holds until the next step.
            var push = breathe
                ? Mathf.Sin(time * 0.9f + Vector3.Dot(basePositions[i], new Vector3(0.9f, 1.3f, 0.7f)) * 1.5f)
                : Mathf.Sin(Mathf.Floor(time / JitterStep) * 12.9898f + i * 78.233f);
            // push lies between -1 and 1, so a vertex moves at most amplitude along its normal in
            // either direction.
            moved[i] = basePositions[i] + normals[i] * (push * amplitude);
        }

        mesh.vertices = moved;
        // Bounds are recomputed so that culling uses the displaced extents.
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Hidden within 14 degrees of the middle of the view, always shown from 25 degrees off it; in between
    /// the angle and the step noise decide.
    /// </summary>
    private static bool SeenAtEdge(Renderer renderer, float stepNoise)
    {
        // Without a player camera, the prop simply stays visible.
        PlayerCamera? camera = PlayerSingleton<PlayerCamera>.Instance;
        if (camera == null)
            return true;

        // The angle is measured to the centre of the bounds, so a large prop can be hidden while
        // its edges lie well off the middle of the view.
        Vector3 toward = renderer.bounds.center - camera.transform.position;
        var angle = Vector3.Angle(camera.transform.forward, toward);
        if (angle >= 25f) return true;
        if (angle <= 14f) return false;
        // Example: at 19.5 degrees the threshold is 0.5, so the prop shows in steps whose noise is
        // below one half; the chance rises linearly to 1 at 25 degrees.
        return stepNoise < (angle - 14f) / 11f;
    }

    /// <summary>The active look on this renderer, if any.</summary>
    private static Applied? Find(Renderer? renderer)
    {
        if (renderer == null)
            return null;

        foreach (Applied applied in Active)
        {
            // Pointer compares the native objects, so two managed wrappers of the same renderer
            // match; records whose renderer was destroyed are passed over.
            if (applied.Renderer != null && applied.Renderer.Pointer == renderer.Pointer)
                return applied;
        }

        return null;
    }

    private static void Dispose(Applied applied, bool restore)
    {
        // Without restore, as when the renderer is already gone, only the objects this class
        // created are destroyed.
        if (restore && applied.Renderer != null)
        {
            applied.Renderer.sharedMaterials = new Il2CppReferenceArray<Material>(applied.Originals);
            // Corner may have left the renderer disabled.
            applied.Renderer.enabled = true;
            if (applied.Filter != null && applied.OriginalMesh != null)
                applied.Filter.sharedMesh = applied.OriginalMesh;
        }

        // The original materials and mesh are never destroyed, only the copies this class made.
        if (applied.Own != null)
            UnityEngine.Object.Destroy(applied.Own);
        if (applied.OwnMesh != null)
            UnityEngine.Object.Destroy(applied.OwnMesh);
        // Cleared so that a second Dispose of the same record destroys nothing more.
        applied.Own = null;
        applied.OwnMesh = null;
    }
}

/// <summary>
/// Unity-visible home of the fallback loop; the logic belongs to CursedShaders.Tick.
/// </summary>
[RegisterTypeInIl2Cpp]
public sealed class CursedLookDriver : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop uses this pointer constructor to wrap the native component.
    /// </summary>
    public CursedLookDriver(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>
    /// Runs Tick once per frame while the driver object exists.
    /// </summary>
    public void Update() => CursedShaders.Tick();
}
