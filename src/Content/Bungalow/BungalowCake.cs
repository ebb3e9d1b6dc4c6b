using System;
using System.IO;
using System.Reflection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Il2CppScheduleOne.PlayerScripts;
using Color = UnityEngine.Color;
using ImageConversion = UnityEngine.ImageConversion;
using Light = UnityEngine.Light;
using LightShadows = UnityEngine.LightShadows;
using LightType = UnityEngine.LightType;
using Material = UnityEngine.Material;
using MeshRenderer = UnityEngine.MeshRenderer;
using Quaternion = UnityEngine.Quaternion;
using Shader = UnityEngine.Shader;
using Texture = UnityEngine.Texture;
using Texture2D = UnityEngine.Texture2D;
using TextureFormat = UnityEngine.TextureFormat;
using TextureWrapMode = UnityEngine.TextureWrapMode;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Based.Content.Bungalow;

/// <summary>
/// The birthday cake on the Bungalow counter: shown only on 23 November, across the
/// whole of that day. It stands on the kitchen counter, lit by a candle light,
/// and prompts its message when you look at it.
/// </summary>
/// <remarks>
/// It stands on the counter's Cube child, on the top of its renderer bounds. The model
/// is a cake with two candles, scaled to 26 cm across, coloured from the pack's own
/// colormap texture.
/// </remarks>

internal static class BungalowCake
{
    private const string Name = "Based_BirthdayCake";
    private const string CounterPath = "@Properties/Bungalow/bungalow/Bench/Cube";
    private const string Message = "Happy birthday, Robin!";
    private const string MeshResource = "Based.Assets.cake.cake-birthday.mesh";
    private const string TextureResource = "Based.Assets.cake.cake-colormap.png";
    private const float CheckInterval = 1f;
    private const float AtX = -175.45f;
    private const float AtZ = 119.95f;

    // 26 cm across.
    private const float Diameter = 0.26f;

    // Width of the model in its own units.
    private const float ModelDiameter = 0.6392f;
    /// <summary>
    /// 0.26 / 0.6392 ≈ 0.407, so a model 0.6392 units wide comes out 26 cm across.
    /// </summary>
    private const float Scale = Diameter / ModelDiameter;

    // A little candlelight instead of warm white: the glow is near the flames rather than
    // on the whole room, and it flickers the way a candle does.
    private const float LabelAbove = 0.07f;
    private const float LightIntensity = 0.35f;
    private const float LightRange = 0.9f;

    private static GameObject? _cake;
    private static Light? _light;

    /// <summary>Where the prompt is drawn, moved on each hover to centre the text over the cake.</summary>
    private static Transform? _labelPoint;

    /// <summary>World position of the label point as built, the point the centring projects to the screen.</summary>
    private static Vector3 _labelAnchor;

    private static float _next;
    private static float _nextHoverLog;
    private static float _lastShift;
    private static bool _shiftMeasured;
    private static bool _waitLogged;
    private static bool _missingLogged;
    private static bool _buildFailed;

    private const int BirthdayMonth = 11;
    private const int BirthdayDay = 23;

    /// <summary>The date the cake thinks it is, when forced: a test override.</summary>
    internal static DateTime? ForcedDate;

    // The state last logged, so a change of date is logged once.
    private static bool? _shown;

    /// <summary>
    /// Date drops the time of day, so the cake shows from midnight to midnight local time.
    /// </summary>
    private static DateTime Today => (ForcedDate ?? DateTime.Now).Date;

    private static bool IsBirthday(DateTime day) =>
        day.Month == BirthdayMonth && day.Day == BirthdayDay;

    /// <summary>Called each frame: place it, remove it, watch for the date turning over.</summary>
    internal static void Tick()
    {
        // Flicker first, on every frame: a flame that steps once a second reads as cut. Two
        // noise frequencies together, the big one slow and the small one fast.
        if (_light != null && _cake != null && _cake.activeSelf)
        {
            var t = Time.time;
            // The weights 0.7 and 0.3 add to 1, so flick stays near 0..1 and intensity swings
            // about 0.245 to 0.385 around the base 0.35.
            var flick = Mathf.PerlinNoise(t * 7f, 0.3f) * 0.7f + Mathf.PerlinNoise(t * 19f, 1.7f) * 0.3f;
            _light.intensity = LightIntensity * (0.7f + 0.4f * flick);
        }

        // Throttled on unscaled time, so the date is still checked once a second when the game is
        // paused or its time scale changes. Reset and ForceDate zero _next to force a check on the
        // next frame.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + CheckInterval;

        var today = Today;
        var due = IsBirthday(today);
        // _shown starts null, so the first check always logs, and each later change logs once.
        if (_shown != due)
        {
            _shown = due;
            Mod.Log($"Birthday cake {(due ? "shown" : "hidden")}: the date is {today:yyyy-MM-dd}" +
                $"{(ForcedDate.HasValue ? " (forced)" : " (local clock)")}, the cake shows on {BirthdayMonth}-{BirthdayDay}.");
        }

        if (!due)
        {
            // The cake is hidden rather than destroyed, so the next birthday only reactivates it.
            if (_cake != null && _cake.activeSelf) _cake.SetActive(false);
            return;
        }

        if (_cake != null)
        {
            if (!_cake.activeSelf) _cake.SetActive(true);
            return;
        }

        // The rest builds the cake.
        if (_buildFailed) return;

        var counter = GameObject.Find(CounterPath);
        if (counter == null)
        {
            // One flag covers both the missing counter and the missing renderer, so only the first
            // of them is logged until Reset.
            if (!_missingLogged) Mod.Log($"Birthday cake waits: the Bungalow counter '{CounterPath}' is not in the scene.");
            _missingLogged = true;
            return;
        }

        var renderer = counter.GetComponent<Renderer>();
        if (renderer == null)
        {
            if (!_missingLogged) Mod.Warn("Birthday cake skipped: the Bungalow counter has no renderer to measure its top.");
            _missingLogged = true;
            return;
        }

        // X and Z are fixed world coordinates. Only the height comes from the counter, the top of
        // its world-space bounds.
        var at = new Vector3(AtX, renderer.bounds.max.y, AtZ);
        _cake = Build(at);
        if (_cake != null) Mod.Log($"Birthday cake placed at {at} with the label '{Message}'.");
        else _buildFailed = true;
    }

    private static GameObject? Build(Vector3 at)
    {
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            Mod.Warn("Birthday cake skipped: the URP Lit shader is not loaded.");
            return null;
        }

        var mesh = LoadMesh();
        if (mesh == null) return null;
        var texture = LoadTexture();
        // The mesh is destroyed here so a missing texture leaves no orphaned mesh.
        if (texture == null) { UnityEngine.Object.Destroy(mesh); return null; }

        // One root on the counter; the model, the light, the label and its point are children.
        var root = new GameObject(Name);
        root.transform.position = at;

        var visual = new GameObject("Model");
        visual.transform.SetParent(root.transform, false);
        visual.transform.localScale = Vector3.one * Scale;
        var mf = visual.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        var material = new Material(shader) { name = "Based_CakeKenney" };
        material.SetTexture("_BaseMap", texture);
        material.SetColor("_BaseColor", Color.white);
        material.SetFloat("_Smoothness", 0.25f);
        material.SetFloat("_Metallic", 0f);
        // Cull 0 turns culling off, so both faces of each triangle are drawn.
        material.SetFloat("_Cull", 0f);
        var mr = visual.AddComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = ShadowCastingMode.Off;

        // The candles are lit: a point light a centimetre above the top of the model,
        // casting no shadows.
        var top = mesh.bounds.max.y * Scale;
        var lightObject = new GameObject("CandleLight");
        lightObject.transform.SetParent(root.transform, false);
        lightObject.transform.localPosition = new Vector3(0f, top + 0.01f, 0f);
        _light = lightObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = new Color(1f, 0.72f, 0.3f);
        _light.range = LightRange;
        _light.intensity = LightIntensity;
        _light.shadows = LightShadows.None;

        // The thing you can read: a trigger volume around the cake on the Door layer.
        var label = new GameObject("Label");
        label.transform.SetParent(root.transform, false);

        // The layer is resolved by name, falling back to Default if it is missing.
        const string promptLayer = "Door";
        var layer = LayerMask.NameToLayer(promptLayer);
        // NameToLayer returns -1 for an unknown name.
        label.layer = layer >= 0 ? layer : 0;

        // A trigger box a little wider than the cake, from the counter to above the candles.
        var collider = label.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        // Centring at half the height puts the box's bottom on the counter top (y = 0) and its top
        // 2 cm above the candles. It is 30 cm wide, 2 cm wider on each side than the cake.
        collider.center = new Vector3(0f, (top + 0.02f) / 2f, 0f);
        collider.size = new Vector3(Diameter + 0.04f, top + 0.02f, Diameter + 0.04f);

        // Where the prompt is drawn: just above the candles.
        var pointObject = new GameObject("LabelPoint");
        pointObject.transform.SetParent(root.transform, false);
        pointObject.transform.localPosition = new Vector3(0f, top + LabelAbove, 0f);
        _labelPoint = pointObject.transform;
        // The anchor is fixed at build time. CentreLabel always projects from here, not from the
        // moved point, so shifts never pile up across hovers.
        _labelAnchor = pointObject.transform.position;

        var interactable = label.AddComponent<InteractableObject>();
        interactable.SetMessage(Message);
        interactable.SetInteractableState(InteractableObject.EInteractableState.Label);
        interactable.MaxInteractionRange = 2.5f;
        interactable.displayLocationPoint = pointObject.transform;

        // On each hover the prompt's text is centred over the cake; the shift is logged at
        // most every ten seconds.
        interactable.onHovered.AddListener((UnityAction)new Action(() =>
        {
            CentreLabel();
            // CentreLabel runs on every hover; only the logging is limited.
            if (Time.unscaledTime < _nextHoverLog) return;

            if (_shiftMeasured)
            {
                Mod.Log($"Birthday cake label shown: '{Message}', centred over the cake (text moved {_lastShift:0} px).");
                _nextHoverLog = Time.unscaledTime + 10f;
            }
            else if (!_waitLogged)
            {
                // Logged once until Reset, while no measurement has been taken yet.
                _waitLogged = true;
                Mod.Log($"Birthday cake label shown: '{Message}', centring waits for the prompt's layout.");
            }
        }));

        Mod.Log($"Birthday cake built: Kenney model {Diameter * 100f:0} cm across, {top:0.000} m high with its candles, " +
            $"{mesh.vertexCount} vertices, label on layer {label.layer}.");
        return root;
    }

    /// <summary>
    /// Projects the cake's label anchor to the screen and moves the prompt's point left by
    /// how far the message text sits right of the prompt's container, so the text is
    /// centred over the cake.
    /// </summary>
    private static void CentreLabel()
    {
        if (_labelPoint == null) return;

        var interactionCanvas = Singleton<InteractionCanvas>.Instance;
        var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
        if (interactionCanvas == null || playerCamera == null || playerCamera.Camera == null) return;

        var message = interactionCanvas.MessageText;
        var screen = playerCamera.Camera.WorldToScreenPoint(_labelAnchor);
        // A z of zero or less means the anchor is behind the camera, where the projection is
        // meaningless.
        if (screen.z <= 0f) return;

        // The shift is measured only while the canvas shows this cake's message. Otherwise the
        // last measured shift is reused.
        if (message != null && message.text == Message && interactionCanvas.Container.gameObject.activeInHierarchy)
        {
            _lastShift = message.rectTransform.TransformPoint(message.textBounds.center).x - interactionCanvas.Container.position.x;
            _shiftMeasured = true;
        }

        // Until the first measurement _lastShift is 0, and the point sits on the anchor.
        screen.x -= _lastShift;

        // Keeping the projected z puts the point back at the anchor's depth from the camera.
        _labelPoint.position = playerCamera.Camera.ScreenToWorldPoint(screen);
    }

    private static Mesh? LoadMesh()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(MeshResource);
        if (stream == null)
        {
            Mod.Warn($"Birthday cake skipped: the resource {MeshResource} is missing.");
            return null;
        }

        using var reader = new BinaryReader(stream);
        // Layout: "BCK1", int32 vertex count, int32 index count, then positions (3 floats),
        // normals (3), UVs (2), then uint16 indices. That is 12 + 32 per vertex + 2 per index
        // bytes; 100 vertices and 300 indices make 3812.
        if (new string(reader.ReadChars(4)) != "BCK1")
        {
            Mod.Warn($"Birthday cake skipped: {MeshResource} is not a cake mesh.");
            return null;
        }

        var vertexCount = reader.ReadInt32();
        var indexCount = reader.ReadInt32();
        var vertices = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        var indices = new int[indexCount];
        for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        // Indices are 16-bit, so only vertices 0..65535 can be addressed, and indexCount must be a
        // multiple of 3 to form triangles.
        for (int i = 0; i < indexCount; i++) indices[i] = reader.ReadUInt16();

        var mesh = new Mesh { name = "Based_CakeKenney" };
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = indices;
        // Build reads mesh.bounds to find the candle top, so the bounds must match the vertices.
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Texture2D? LoadTexture()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TextureResource);
        if (stream == null)
        {
            Mod.Warn($"Birthday cake skipped: the resource {TextureResource} is missing.");
            return null;
        }

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // The 2×2 size is a placeholder. LoadImage replaces the size with the image's own, and
        // false keeps the texture readable.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            // The colormap is a flat atlas of solid colours: point sampling reproduces them.
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        if (!ImageConversion.LoadImage(texture, buffer.ToArray(), false))
        {
            Mod.Warn("Birthday cake skipped: its colour atlas could not be decoded.");
            UnityEngine.Object.Destroy(texture);
            return null;
        }
        return texture;
    }

    /// <summary>Forgets the cake so a save load rebuilds it once the Bungalow is in the scene.</summary>
    internal static void Reset()
    {
        _cake = null;
        _light = null;
        _labelPoint = null;
        _shiftMeasured = _waitLogged = false;
        _next = 0;
        _missingLogged = false;
        _shown = null;
    }

    /// <summary>Test hook: pins the date the cake checks, MM-DD, or off to return to the clock.</summary>
    internal static string ForceDate(string value)
    {
        // ForcedDate survives Reset, so a pinned date holds across save loads.
        if (value == "off") ForcedDate = null;
        else
        {
            var bits = value.Split('-');
            // Days are checked against the current year, so 02-29 is accepted only in a leap year.
            if (bits.Length != 2 || !int.TryParse(bits[0], out var month) || !int.TryParse(bits[1], out var day) ||
                month is < 1 or > 12 || day is < 1 || day > DateTime.DaysInMonth(DateTime.Now.Year, month))
            {
                return $"cake date wants MM-DD or off, got '{value}'";
            }
            ForcedDate = new DateTime(DateTime.Now.Year, month, day);
        }
        // Without this the new date would wait up to a second for the next check.
        _next = 0;
        return $"cake date {(ForcedDate.HasValue ? ForcedDate.Value.ToString("yyyy-MM-dd") : "from the local clock")}";
    }

    internal static string Describe() =>
        $"date {Today:yyyy-MM-dd}{(ForcedDate.HasValue ? " (forced)" : "")}, " +
        (_cake == null ? "cake absent" :
            $"{(_cake.activeSelf ? "cake shown" : "cake hidden")} at {_cake.transform.position}, " +
            $"light {(_light != null ? _light.intensity.ToString("0.00") : "none")}, label shift {_lastShift:0} px");
}
