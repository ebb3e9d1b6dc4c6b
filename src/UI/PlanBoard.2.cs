/*
 * Gives each construction site a project-folder prop whose face shows a live plan page. The page
 * is a UI surface on a hidden canvas, filmed by an orthographic camera into a per-site
 * RenderTexture that the folder's material uses as its base map. CreateModel only needs the
 * material, while Tick mounts the page on demand, polls the site's wall state once per second and,
 * after a change, renders a burst of frames. Reset tears the pages down but keeps each site's
 * texture and material, so existing folders stay textured and the next Tick remounts.
 */
using System;
using System.Collections.Generic;
using Based.Content;
using UnityEngine;
using Sideload.Api;

namespace Based.UI;

// The project folder's page, one per site. Each page lives in its own world slot,
// far below the map. The camera renders the plan into the page's texture only for
// a while after a change. Unscaled time, so the checks go on even when the game
// pauses.
internal static class PlanBoard
{
    internal const string ModelName = "Based_ProjectFolder";
    internal const float Width = 1.5f;
    internal const float Height = 0.872f;
    internal const float Depth = 0.012f;
    private const int PixelWidth = 1720;
    private const int PixelHeight = 1000;
    private const float CornerRadius = 0.03f;
    private const float CheckInterval = 1f;
    private const int CornerSegments = 6;
    private static readonly Vector3 HiddenAt = new(0f, -4000f, 0f);
    private static readonly Vector3 BoardSpacing = new(20f, 0f, 0f);
    private static readonly Color BoardColour = new(0.27f, 0.18f, 0.11f);
    private const int PaintFrames = 60;
    private const int PaintEvery = 5;
    /// <summary>
    /// Keyed by SiteDefinition.BoardSurfaceId with ordinal comparison. Entries are created lazily
    /// by Of and never removed, so one Board, texture and material live for the whole session per
    /// id.
    /// </summary>
    private static readonly Dictionary<string, Board> Boards =
        new(StringComparer.Ordinal);
    /// <summary>
    /// One mesh shared by every folder of every site, built on first use in CreateModel.
    /// </summary>
    private static Mesh _mesh;

    private sealed class Board
    {
        public RenderTexture Texture;
        public Material Material;
        public GameObject Root;
        public Camera Camera;
        public SurfaceHandle Surface;
        /// <summary>
        /// Unscaled time at which the next wall-state poll is allowed.
        /// </summary>
        public float NextCheck;
        /// <summary>
        /// Last frame number on which the camera may still render; frames after it leave the
        /// texture as it was.
        /// </summary>
        public int PaintUntil;
        /// <summary>
        /// Starts empty, and Reset and Mount return it to empty. The first poll after a mount
        /// therefore counts as a change, unless the wall state is itself an empty string.
        /// </summary>
        public string LastState = "";
    }

    /// <summary>
    /// Gets or creates the Board for the site's surface id, so callers never see null.
    /// </summary>
    private static Board Of(SiteDefinition site)
    {
        if (!Boards.TryGetValue(site.BoardSurfaceId, out Board board))
        {
            Boards[site.BoardSurfaceId] = board = new Board();
        }
        return board;
    }

    /// <summary>
    /// Built once per board. When the Lit shader is missing, null is returned and nothing is
    /// cached, so the next call tries again.
    /// </summary>
    private static Material MaterialOf(SiteDefinition site)
    {
        Board board = Of(site);
        if (board.Material != null)
        {
            return board.Material;
        }
        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        if (lit == null)
        {
            Mod.Warn("The URP Lit shader is not loaded; the project folder of " +
                site.Base.Id + " has no face.");
            return null;
        }
        // Matches PixelWidth x PixelHeight with a 16-bit depth buffer. Mipmaps and anisotropic
        // filtering keep the page readable when the folder is seen small or at an angle.
        board.Texture = new RenderTexture(PixelWidth, PixelHeight, 16,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "Based_PlanBoard_" + site.BoardSurfaceId,
            useMipMap = true,
            autoGenerateMips = true,
            filterMode = FilterMode.Bilinear,
            anisoLevel = 4,
            hideFlags = HideFlags.HideAndDontSave
        };
        board.Material = new Material(lit)
        {
            name = "Based_PlanBoard_" + site.BoardSurfaceId,
            hideFlags = HideFlags.HideAndDontSave
        };
        board.Material.SetTexture("_BaseMap", board.Texture);
        board.Material.SetColor("_BaseColor", Color.white);
        board.Material.SetFloat("_Smoothness", 0.15f);
        // The material outlives scene loads so folders created after a load reuse the same texture
        // binding.
        UnityEngine.Object.DontDestroyOnLoad(board.Material);
        return board.Material;
    }

    // The folder's model: the rounded slab, faced with the site's page.
    internal static GameObject CreateModel(SiteDefinition site, Transform parent)
    {
        GameObject go = new(ModelName);
        go.transform.SetParent(parent, false);
        // The ??= pattern builds the mesh only for the first folder ever created.
        go.AddComponent<MeshFilter>().sharedMesh = _mesh ?? (_mesh = BuildMesh());
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        // May be null when the Lit shader is not loaded, in which case the folder renders with no
        // material.
        renderer.sharedMaterial = MaterialOf(site);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    /// <summary>
    /// Called repeatedly; when wanted is false nothing happens, and an existing page stays mounted
    /// but idle.
    /// </summary>
    internal static void Tick(SiteDefinition site, bool wanted)
    {
        if (!wanted)
        {
            return;
        }
        Board board = Of(site);
        // A null Root also covers a page object Unity has destroyed. Reset first unmounts any
        // surface still registered under the id, then Mount rebuilds; if mounting fails it is
        // retried on the next wanted Tick.
        if (board.Root == null)
        {
            Reset(site);
            if (!Mount(site, board))
            {
                return;
            }
        }
        // Polling is limited to once per CheckInterval seconds of unscaled time, so it continues
        // while the game is paused.
        if (Time.unscaledTime >= board.NextCheck)
        {
            board.NextCheck = Time.unscaledTime + CheckInterval;
            string state = BuildPlan.WallState(site);
            // Only a changed state string notifies the surface and starts painting; an unchanged
            // wall costs one BuildPlan.WallState call per second.
            if (state != board.LastState)
            {
                board.LastState = state;
                board.Surface.Emit("plan.changed", state);
                // Opens a window of PaintFrames frames for the surface to update and the camera to
                // capture it.
                board.PaintUntil = Time.frameCount + PaintFrames;
                Mod.Log("Project folder page repainted: " + site.Base.Id + ".");
            }
        }
        // Inside the window, only every PaintEvery-th frame is rendered. A change on frame 1000
        // sets PaintUntil to 1060, giving renders on frames 1000, 1005, ... 1060, which is 13 in
        // total.
        if (Time.frameCount <= board.PaintUntil && Time.frameCount % PaintEvery == 0)
        {
            // The camera is disabled, so this manual Render is the only time the texture is
            // redrawn.
            board.Camera.Render();
        }
    }

    /// <summary>
    /// Takes down the page of every site in Mod.Sites.
    /// </summary>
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
        // Nothing mounted means nothing to unmount, and no log line.
        if (board.Surface == null && board.Root == null)
        {
            return;
        }
        // Unmounted by id before the objects are destroyed. Destroying Root also removes the
        // camera and canvas, which are on it or below it.
        Surfaces.Unmount(site.BoardSurfaceId);
        if (board.Root != null)
        {
            UnityEngine.Object.Destroy(board.Root);
        }
        // Texture and Material are deliberately left on the board so models already using them
        // keep their material.
        board.Root = null;
        board.Camera = null;
        board.Surface = null;
        board.LastState = "";
        Mod.Log("Project folder page taken down: " + site.Base.Id + ".");
    }

    /// <summary>
    /// Returns false without creating objects when Surfaces is unavailable or no material could be
    /// made, so Tick retries later.
    /// </summary>
    private static bool Mount(SiteDefinition site, Board board)
    {
        if (!Surfaces.Available)
        {
            Mod.Warn("Sideload Surfaces is missing; the project folder stays blank.");
            return false;
        }
        if (MaterialOf(site) == null)
        {
            return false;
        }
        // The site's position in Mod.Sites, found by reference. A site not in the list gets index
        // Count, which still yields a distinct slot.
        int index = 0;
        while (index < Mod.Sites.Count && !ReferenceEquals(Mod.Sites[index], site))
        {
            index++;
        }
        GameObject page = board.Root = new GameObject("Based_PlanBoard_" + site.BoardSurfaceId);
        // Each site sits 20 units further along x, 4000 below the origin. With a far clip of 5, no
        // page camera reaches another site's canvas or the map.
        page.transform.position = HiddenAt + BoardSpacing * index;
        Camera camera = board.Camera = page.AddComponent<Camera>();
        camera.orthographic = true;
        // An orthographic size of 1 shows 2 world units vertically; the canvas below is fitted to
        // this camera's view.
        camera.orthographicSize = 1f;
        camera.nearClipPlane = 0.1f;
        camera.farClipPlane = 5f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = BoardColour;
        camera.allowHDR = false;
        camera.allowMSAA = false;
        camera.targetTexture = board.Texture;
        // Kept disabled so Unity never renders it on its own; Tick drives every render.
        camera.enabled = false;
        GameObject canvasObject = new("Canvas");
        canvasObject.transform.SetParent(page.transform, false);
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        // In ScreenSpaceCamera mode, the canvas sizes itself to the camera's target texture and
        // sits planeDistance in front of it, between the 0.1 and 5 clip planes.
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = camera;
        canvas.planeDistance = 1f;
        RectTransform root = new GameObject("Plan").AddComponent<RectTransform>();
        root.SetParent(canvasObject.transform, false);
        // Stretching anchors with zero offsets make the Plan rect fill the whole canvas.
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.offsetMin = Vector2.zero;
        root.offsetMax = Vector2.zero;
        // The surface is mounted under the site's surface id. Its "plan.state" call returns the
        // same string that Tick compares, so the page can ask for the state as well as be told
        // about changes.
        board.Surface = Surfaces.Mount(root, site.BoardSurfaceId,
                "Based.Assets.based", 500f, null)
            .OnCall("plan.state", _ => BuildPlan.WallState(site));
        board.LastState = "";
        // Paints straight after mounting so the first page content reaches the texture without
        // waiting for a state change.
        board.PaintUntil = Time.frameCount + PaintFrames;
        Mod.Log("Project folder page mounted: " + site.Base.Id + ".");
        return true;
    }

    // The folder is a rounded slab a few millimetres thick, its face toward +Z.
    // The page is mapped across the face; the rim takes the colours near its edge.
    private static Mesh BuildMesh()
    {
        // Maps a point on the face to texture space. u is mirrored (x = +Width/2 gives u = 0)
        // because, looking at the +Z face, +X is on the viewer's left. Corners map to 0..1 on both
        // axes.
        Vector2 Uv(Vector2 by) => new(0.5f - by.x / Width, 0.5f + by.y / Height);
        List<Vector2> ring = new();
        float halfX = Width / 2f;
        float halfY = Height / 2f;
        float radius = CornerRadius;
        // Four quarter-circle arcs in order: top-right, top-left, bottom-left, bottom-right. The
        // angle continues from 0 to 2π, so the ring runs counter-clockwise in x-y.
        for (int corner = 0; corner < 4; corner++)
        {
            float cx = corner is 0 or 3 ? halfX - radius : -halfX + radius;
            float cy = corner is 0 or 1 ? halfY - radius : -halfY + radius;
            // Step runs 0..CornerSegments inclusive, giving 7 points per corner and 28 in the
            // ring. An arc's last point and the next arc's first point lie on different centres,
            // so the gap between them is a straight edge.
            for (int step = 0; step <= CornerSegments; step++)
            {
                float angle = (corner + step / (float)CornerSegments) * Mathf.PI / 2f;
                ring.Add(new Vector2(cx + Mathf.Cos(angle) * radius,
                    cy + Mathf.Sin(angle) * radius));
            }
        }
        // Vertex 0 is the centre of the face, the hub of the triangle fan, with u and v at 0.5.
        List<Vector3> vertices = new() { new Vector3(0f, 0f, Depth) };
        List<Vector3> normals = new() { Vector3.forward };
        List<Vector2> uv = new()
        {
            new Vector2(0.5f, 0.5f)
        };
        List<int> triangles = new();
        foreach (Vector2 point in ring)
        {
            vertices.Add(new Vector3(point.x, point.y, Depth));
            normals.Add(Vector3.forward);
            uv.Add(Uv(point));
        }
        // Fan triangles from the centre to each ring edge. The modulo closes the last edge back to
        // ring point 0, giving 28 triangles.
        for (int index = 0; index < ring.Count; index++)
        {
            triangles.Add(0);
            triangles.Add(1 + index);
            triangles.Add(1 + (index + 1) % ring.Count);
        }
        // The rim gets four new vertices per ring edge instead of sharing face vertices, so each
        // side quad has its own flat normal. This gives 1 + 28 + 112 = 141 vertices in total.
        for (int index = 0; index < ring.Count; index++)
        {
            Vector2 from = ring[index];
            Vector2 to = ring[(index + 1) % ring.Count];
            Vector2 along = (to - from).normalized;
            // The right-hand perpendicular of the edge direction, which points away from the
            // centre because the ring runs counter-clockwise.
            Vector3 outward = new(along.y, -along.x, 0f);
            int quad = vertices.Count;
            vertices.Add(new Vector3(from.x, from.y, Depth));
            vertices.Add(new Vector3(to.x, to.y, Depth));
            vertices.Add(new Vector3(to.x, to.y, 0f));
            vertices.Add(new Vector3(from.x, from.y, 0f));
            for (int vertex = 0; vertex < 4; vertex++)
            {
                normals.Add(outward);
            }
            // Scaling by 0.98 samples the page just inside its border, so the rim shows the
            // colours near the page edge.
            uv.Add(Uv(from * 0.98f));
            uv.Add(Uv(to * 0.98f));
            uv.Add(Uv(to * 0.98f));
            uv.Add(Uv(from * 0.98f));
            // Two triangles per quad, running from the face at z = Depth down to z = 0, wound to
            // face along the outward normal.
            triangles.AddRange(new[] { quad + 2, quad + 1, quad, quad + 2, quad, quad + 3 });
        }
        Mesh mesh = new() { name = ModelName, hideFlags = HideFlags.HideAndDontSave };
        mesh.vertices = vertices.ToArray();
        mesh.normals = normals.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = triangles.ToArray();
        // Bounds are recalculated because they were not set when the vertices were assigned;
        // without this, culling would use stale bounds.
        mesh.RecalculateBounds();
        return mesh;
    }
}
