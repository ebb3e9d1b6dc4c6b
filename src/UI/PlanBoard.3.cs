using System;
using System.Collections.Generic;
using Based.Content;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sideload.Api;
using UnityEngine;

namespace Based.UI;

/// <summary>
/// The project folder's single page, rendered into a texture from a mounted
/// surface that answers the "plan.state" call.
/// </summary>
internal static class PlanBoard
{
    /// <summary>
    /// Name given to the shared mesh and to each folder's root object, so both carry the same label
    /// in the scene.
    /// </summary>
    internal const string ModelName = "Based_ProjectFolder";

    // World size in metres.
    internal const float Width = 1.5f;
    /// <summary>
    /// 1.5 / 0.872 is about 1.72, the same ratio as the 1720 x 1000 texture, so the page is not
    /// stretched on the face.
    /// </summary>
    internal const float Height = 0.872f;
    /// <summary>
    /// The front face sits at z = Depth and the back edge of the sides at z = 0; there is no back
    /// face, so the folder is meant to be seen from the front.
    /// </summary>
    internal const float Depth = 0.012f;

    // Same proportions as the world size.
    private const int PixelWidth = 1720;
    private const int PixelHeight = 1000;

    /// <summary>
    /// Must stay below half of Height, or the four corner arcs would overlap.
    /// </summary>
    private const float CornerRadius = 0.03f;
    private const float CheckInterval = 1f;
    /// <summary>
    /// Each corner adds CornerSegments + 1 points: 6 gives 7 per corner and 28 outline points in
    /// all.
    /// </summary>
    private const int CornerSegments = 6;
    /// <summary>
    /// After a change or a mount the camera is driven for 60 frames, rendering on every fifth one:
    /// twelve renders, giving the surface time to settle its layout.
    /// </summary>
    private const int PaintFrames = 60;
    private const int PaintEvery = 5;
    private static Mesh? _mesh;

    /// <summary>
    /// Per-site state, keyed by the site's board surface id. Texture and Material persist across
    /// resets; Root, Camera and Surface are rebuilt on every mount.
    /// </summary>
    private sealed class Board
    {
        public RenderTexture? Texture;
        public Material? Material;
        public GameObject? Root;
        public Camera? Camera;
        public SurfaceHandle? Surface;
        public float NextCheck;
        public int PaintUntil;
        /// <summary>
        /// Starts empty so that the first state read after a mount counts as a change, unless the
        /// state itself is empty.
        /// </summary>
        public string LastState = "";
    }

    /// <summary>
    /// Ordinal keys: two sites sharing a surface id would also share one board.
    /// </summary>
    private static readonly Dictionary<string, Board> Boards = new(StringComparer.Ordinal);

    /// <summary>Hidden source cameras must not overlap each other.</summary>
    private static readonly Vector3 HiddenAt = new(0f, -4000f, 0f);
    /// <summary>
    /// Each site's stage is offset 20 m along x from the previous one, so the 5 m camera ranges
    /// never reach another site's canvas.
    /// </summary>
    private static readonly Vector3 BoardSpacing = new(20f, 0f, 0f);

    // Background behind the page.
    private static readonly Color BoardColour = new(0.27f, 0.18f, 0.11f);

    /// <summary>
    /// Creates the board on first lookup, so every caller always gets a non-null board.
    /// </summary>
    private static Board Of(SiteDefinition site)
    {
        if (!Boards.TryGetValue(site.BoardSurfaceId, out var board))
        {
            Boards[site.BoardSurfaceId] = board = new Board();
        }

        return board;
    }

    /// <summary>The shared face material of one site's folder. Created on first use.</summary>
    private static Material? MaterialOf(SiteDefinition site)
    {
        Board board = Of(site);
        if (board.Material != null)
        {
            return board.Material;
        }

        // Returns null when the shader is not loaded; the folder then renders without a face
        // material.
        Shader? shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            Mod.Warn($"The URP Lit shader is not loaded; the project folder of {site.Base.Id} has no face.");
            return null;
        }

        // 16-bit depth buffer; mipmaps with trilinear filtering and anisotropic level 4 keep the
        // small print readable when the folder is seen at an angle or from far away.
        RenderTexture texture = new(PixelWidth, PixelHeight, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "Based_PlanBoard_" + site.BoardSurfaceId,
            useMipMap = true,
            autoGenerateMips = true
        };
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        // HideAndDontSave together with DontDestroyOnLoad keeps the texture and material alive
        // across scene loads, so a remount reuses them.
        texture.hideFlags = HideFlags.HideAndDontSave;
        board.Texture = texture;

        Material material = new(shader)
        {
            name = "Based_PlanBoard_" + site.BoardSurfaceId,
            hideFlags = HideFlags.HideAndDontSave
        };
        material.SetTexture("_BaseMap", board.Texture);
        material.SetColor("_BaseColor", Color.white); // no tint over the texture
        material.SetFloat("_Smoothness", 0.15f);       // paper, not glass
        UnityEngine.Object.DontDestroyOnLoad(material);
        return board.Material = material;
    }

    /// <summary>
    /// A flat prism with the board's rounded corners. The front face carries
    /// the page texture; the sides repeat a sliver of the face's edge.
    /// </summary>
    private static Mesh BuildMesh()
    {
        Vector2 Uv(Vector2 en)
        {
            // Converts a world point on the face to a texture coordinate. x is mirrored: the right
            // edge (+halfW) maps to u = 0 and the left edge to u = 1, which matches how the front
            // face is viewed.
            return new Vector2(0.5f - en.x / Width, 0.5f + en.y / Height);
        }

        // A UV scale of 0.98 pulls the side faces' samples 2% in from the page edge.
        const float Inset = 0.98f; // keep the print clear of the side faces

        // The outline, counter-clockwise when seen from the front face.
        List<Vector2> outline = new();

        float halfW = Width / 2f;
        float halfH = Height / 2f;
        float r = CornerRadius;

        for (int corner = 0; corner < 4; corner++)
        {
            // Corner 0 is top right and corner 1 top left, then bottom left, then bottom right.
            // Each arc starts at corner × 90°, so the points run counter-clockwise.
            float cx = corner == 0 || corner == 3 ? halfW - r : -halfW + r;
            float cy = corner <= 1 ? halfH - r : -halfH + r;
            for (int step = 0; step <= CornerSegments; step++)
            {
                float angle = (corner + (float)step / CornerSegments) * (Mathf.PI / 2f);
                outline.Add(new Vector2(cx + Mathf.Cos(angle) * r, cy + Mathf.Sin(angle) * r));
            }
        }

        // Vertex 0 is the fan centre, so the outline vertices of the front face start at index 1.
        List<Vector3> vertices = new() { new Vector3(0f, 0f, Depth) };
        List<Vector3> normals = new() { Vector3.forward };
        List<Vector2> uvs = new() { new Vector2(0.5f, 0.5f) };
        List<int> triangles = new();

        // Front face: triangle fan from its centre.
        foreach (Vector2 point in outline)
        {
            vertices.Add(new Vector3(point.x, point.y, Depth));
            normals.Add(Vector3.forward);
            uvs.Add(Uv(point));
        }

        for (int i = 0; i < outline.Count; i++)
        {
            triangles.Add(0);
            triangles.Add(1 + i);
            // The modulo wraps the last triangle back to the first outline vertex, closing the
            // fan.
            triangles.Add(1 + ((i + 1) % outline.Count));
        }

        // Side faces: one quad per outline edge, so there is no automatic
        // smoothing across a corner.
        for (int i = 0; i < outline.Count; i++)
        {
            Vector2 a = outline[i];
            Vector2 b = outline[(i + 1) % outline.Count];

            Vector2 edge = (b - a).normalized;
            Vector3 normal = new(edge.y, -edge.x, 0f); // faces outward for a CCW outline

            // Every edge gets four fresh vertices; the front-face vertices are not shared, so the
            // side normals stay hard.
            int start = vertices.Count;

            vertices.Add(new Vector3(a.x, a.y, Depth));
            vertices.Add(new Vector3(b.x, b.y, Depth));
            vertices.Add(new Vector3(b.x, b.y, 0f));
            vertices.Add(new Vector3(a.x, a.y, 0f));

            for (int v = 0; v < 4; v++)
            {
                normals.Add(normal);
            }

            // Only a sliver of the face's edge shows as the board's side.
            uvs.Add(Uv(a * Inset));
            uvs.Add(Uv(b * Inset));
            uvs.Add(Uv(b * Inset));
            uvs.Add(Uv(a * Inset));

            // The winding runs the opposite way to the front fan, so each side quad faces along
            // its outward normal.
            triangles.Add(start + 2);
            triangles.Add(start + 1);
            triangles.Add(start);

            triangles.Add(start + 2);
            triangles.Add(start);
            triangles.Add(start + 3);
        }

        Mesh mesh = new()
        {
            name = ModelName,
            hideFlags = HideFlags.HideAndDontSave,
            vertices = vertices.ToArray(),
            normals = normals.ToArray(),
            uv = uvs.ToArray(),
            triangles = triangles.ToArray()
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The folder's visible shell, built straight into the container's frame.</summary>
    internal static GameObject CreateModel(SiteDefinition site, Transform parent)
    {
        GameObject root = new(ModelName);
        root.transform.SetParent(parent, false);
        // One mesh is built lazily and shared by every folder; only the material differs per site.
        root.AddComponent<MeshFilter>().sharedMesh = _mesh ??= BuildMesh();

        MeshRenderer renderer = root.AddComponent<MeshRenderer>();
        // May be null when the Lit shader is missing; the shell is still created.
        renderer.sharedMaterial = MaterialOf(site);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return root;
    }

    /// <summary>Per frame: run the surface and repaint the texture.</summary>
    internal static void Tick(SiteDefinition site, bool wanted)
    {
        // When not wanted, a mounted board is left in place but no longer checked or rendered.
        if (!wanted)
        {
            return;
        }

        Board board = Of(site);

        // The scene objects may have been destroyed; the mount must then be rebuilt.
        if (board.Root == null)
        {
            // Clears any half-dead surface mount before building a new one.
            Reset(site);
            if (!Mount(site, board))
            {
                return; // Surfaces missing - nothing to drive or repaint.
            }
        }

        if (Time.unscaledTime >= board.NextCheck)
        {
            // The plan state is polled at most once per second of unscaled time, so the checks go
            // on while the game is paused.
            board.NextCheck = Time.unscaledTime + CheckInterval;

            string state = BuildPlan.WallState(site);
            if (state != board.LastState)
            {
                board.LastState = state;
                // Both are non-null here: they are only cleared together with Root, and a null
                // Root means a remount has just run.
                board.Surface!.Emit("plan.changed", state);
                board.PaintUntil = Time.frameCount + PaintFrames;
                Mod.Log($"Project folder page repainted: {site.Base.Id}.");
            }
        }

        // Renders only inside the paint window, and only on frames divisible by 5.
        if (Time.frameCount <= board.PaintUntil && Time.frameCount % PaintEvery == 0)
        {
            board.Camera!.Render();
        }
    }

    /// <summary>Takes down every site's page mount.</summary>
    internal static void Reset()
    {
        foreach (SiteDefinition site in Mod.Sites)
        {
            Reset(site);
        }
    }

    private static void Reset(SiteDefinition site)
    {
        Board board = Of(site);
        // Nothing is mounted, so there is nothing to unmount or log.
        if (board.Surface == null && board.Root == null)
        {
            return;
        }

        // Unmounts before the root is destroyed, so the surface is released while its rect still
        // exists.
        Surfaces.Unmount(site.BoardSurfaceId);
        if (board.Root != null)
        {
            // Destroy takes effect at the end of the frame; clearing the fields right away stops
            // Tick from using the dying objects.
            UnityEngine.Object.Destroy(board.Root);
        }

        board.Root = null;
        board.Camera = null;
        board.Surface = null;
        // Clearing this forces a fresh emit after the next mount.
        board.LastState = "";
        Mod.Log($"Project folder page taken down: {site.Base.Id}.");
    }

    /// <summary>
    /// Builds the hidden repaint camera and mounts the folder's page onto its
    /// texture. Returns false - leaving the board blank - when Sideload.Surfaces
    /// is missing or the face material could not be built.
    /// </summary>
    private static bool Mount(SiteDefinition site, Board board)
    {
        // The availability check comes first: when Surfaces is missing, no camera or stage is
        // built at all.
        if (!Surfaces.Available)
        {
            Mod.Warn("Sideload Surfaces is missing; the project folder stays blank.");
            return false;
        }

        // MaterialOf also creates board.Texture, so this must run before the camera is given its
        // target texture.
        if (MaterialOf(site) == null)
        {
            return false;
        }

        // Each site gets its own stage, so their cameras cannot fight over one
        // Canvas. The offset depends only on the site's index.
        int siteIndex = 0;
        // Matched by reference. A site not in Mod.Sites gets index Count, which still gives it its
        // own offset.
        while (siteIndex < Mod.Sites.Count && !ReferenceEquals(Mod.Sites[siteIndex], site))
        {
            siteIndex++;
        }

        GameObject root = board.Root = new GameObject("Based_PlanBoard_" + site.BoardSurfaceId);
        root.transform.position = HiddenAt + BoardSpacing * siteIndex;

        Camera camera = board.Camera = root.AddComponent<Camera>();
        camera.orthographic = true;
        // With an orthographic size of 1 and a 1.72 aspect, the camera sees a 3.44 × 2 area; a
        // canvas at distance 1 (inside the 0.1 to 5 clip range) fills this whole view.
        camera.orthographicSize = 1f;
        camera.nearClipPlane = 0.1f;
        camera.farClipPlane = 5f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = BoardColour;
        camera.allowHDR = false;
        camera.allowMSAA = false;
        camera.targetTexture = board.Texture;
        camera.enabled = false; // rendered only by hand in Tick

        GameObject canvasObject = new("Canvas");
        canvasObject.transform.SetParent(root.transform, false);
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = camera;
        canvas.planeDistance = 1f;

        RectTransform rect = new GameObject("Plan").AddComponent<RectTransform>();
        rect.SetParent(canvasObject.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        // 500 is passed through to Surfaces.Mount. The surface answers "plan.state" with the live
        // wall state, so it can ask for the plan as well as receive "plan.changed" pushes.
        board.Surface = Surfaces
            .Mount(rect, site.BoardSurfaceId, "Based.Assets.based", 500f)
            .OnCall("plan.state", _ => BuildPlan.WallState(site));

        board.LastState = "";
        // Repaints for a while after mounting, even before the first state change is seen.
        board.PaintUntil = Time.frameCount + PaintFrames;

        Mod.Log($"Project folder page mounted: {site.Base.Id}.");
        return true;
    }
}
