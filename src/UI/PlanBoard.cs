/*
 * Draws each building site's plan onto a rounded folder page in the world. CreateModel puts the
 * shared page mesh into the scene with the site's own material, whose texture is a render target.
 * Tick is called per site. On first use it mounts a hidden render root far below the world: an
 * off-screen camera with a canvas holding a Sideload surface that shows the plan. It then polls
 * the site's plan state once a second, emits a change event to the surface, and renders the camera
 * only on a few frames after a mount or a change. Reset removes roots and surfaces but keeps each
 * site's texture and material.
 */
using System;
using System.Collections.Generic;
using Based.Content;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sideload.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Based.UI;

/// <summary>
/// The project folder's page. Each site gets its own model, texture and material. Its own
/// off-screen camera draws a Sideload surface into that texture. The page is repainted
/// whenever the site's plan state changes.
/// </summary>
[WelteNia.SourceNotice("Based by Sample Author. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://code.example/based. License: https://code.example/based/LICENSE.md.")]
internal static class PlanBoard
{
	/// <summary>
	/// The name of the page's model and of its mesh.
	/// </summary>
	internal const string ModelName = "Based_ProjectFolder";

	/// <summary>
	/// The face's size and depth in world units.
	/// </summary>
	internal const float Width = 1.5f;

	/// <summary>
	/// Width / Height is about 1.72, the same ratio as the 1720 x 1000 texture, so the page is not
	/// stretched on the face.
	/// </summary>
	internal const float Height = 0.872f;

	internal const float Depth = 0.012f;

	/// <summary>
	/// The size of the texture the page is rendered to.
	/// </summary>
	private const int PixelWidth = 1720;
	private const int PixelHeight = 1000;

	/// <summary>
	/// The radius of the face's rounded corners, in world units.
	/// </summary>
	private const float CornerRadius = 0.03f;

	/// <summary>
	/// Seconds between checks of the site's plan state for a repaint.
	/// </summary>
	private const float CheckInterval = 1f;

	/// <summary>
	/// The number of divisions per rounded corner.
	/// </summary>
	private const int CornerSegments = 6;

	/// <summary>
	/// How many frames after a mount or a change the camera keeps rendering the page.
	/// </summary>
	private const int PaintFrames = 60;

	/// <summary>
	/// Within those frames, the page is rendered on every this-many-th frame.
	/// </summary>
	private const int PaintEvery = 5;

	/// <summary>
	/// Pages render 4000 units below the origin. With BoardSpacing, the site at index 2 renders at
	/// (40, -4000, 0).
	/// </summary>
	private static readonly Vector3 HiddenAt = new(0f, -4000f, 0f);

	/// <summary>
	/// The offset between the hidden render spots of different sites' pages, so that no two of
	/// them overlap.
	/// </summary>
	private static readonly Vector3 BoardSpacing = new(20f, 0f, 0f);

	/// <summary>
	/// The camera's background colour behind the page.
	/// </summary>
	private static readonly Color BoardColour = new(0.27f, 0.18f, 0.11f);

	/// <summary>
	/// The mesh is shared by every site's model and built on the first CreateModel call.
	/// </summary>
	private static Mesh _mesh;
	/// <summary>
	/// Boards are keyed by surface id with ordinal comparison. Entries are never removed, and Reset
	/// clears only the mount fields.
	/// </summary>
	private static readonly Dictionary<string, Board> Boards =
		new(StringComparer.Ordinal);

	/// <summary>
	/// One site's page: its texture, material, render root, camera and surface, plus its
	/// repaint state.
	/// </summary>
	private sealed class Board
	{
		public RenderTexture Texture;
		public Material Material;
		public GameObject Root;
		public Camera Camera;
		public SurfaceHandle Surface;
		/// <summary>
		/// NextCheck is in unscaled seconds and PaintUntil is a frame number. Because LastState
		/// starts empty, the first non-empty plan state counts as a change.
		/// </summary>
		public float NextCheck;
		public int PaintUntil;
		public string LastState = "";
	}

	/// <summary>
	/// The site's own page, created on first use and keyed by its surface id.
	/// </summary>
	private static Board Of(SiteDefinition site)
	{
		// Sites sharing a BoardSurfaceId would share one board.
		if (!Boards.TryGetValue(site.BoardSurfaceId, out Board board))
		{
			Boards[site.BoardSurfaceId] = board = new Board();
		}

		return board;
	}

	/// <summary>
	/// The site's page material. It is created once, with the URP Lit shader, around the
	/// site's render texture. Returns null when that shader is not loaded.
	/// </summary>
	private static Material MaterialOf(SiteDefinition site)
	{
		Board b = Of(site);
		if (b.Material != null)
		{
			return b.Material;
		}

		// When the shader is missing, no texture is made and nothing is cached, so the lookup runs
		// again on the next call.
		Shader shader = Shader.Find("Universal Render Pipeline/Lit");
		if (shader == null)
		{
			Mod.Warn("The URP Lit shader is not loaded; the project folder of "
				+ site.Base.Id + " has no face.");
			return null;
		}

		// The texture has a 16-bit depth buffer and mipmaps that are generated automatically; with
		// trilinear filtering these are used when the page is seen from afar or at an angle.
		b.Texture = new RenderTexture(PixelWidth, PixelHeight, 16, RenderTextureFormat.ARGB32,
			RenderTextureReadWrite.sRGB)
		{
			name = "Based_PlanBoard_" + site.BoardSurfaceId,
			useMipMap = true,
			autoGenerateMips = true
		};
		b.Texture.filterMode = FilterMode.Trilinear;
		b.Texture.anisoLevel = 4;
		// Kept out of the hierarchy and out of saves.
		b.Texture.hideFlags = HideFlags.HideAndDontSave;
		b.Material = new Material(shader)
		{
			name = "Based_PlanBoard_" + site.BoardSurfaceId,
			hideFlags = HideFlags.HideAndDontSave
		};
		b.Material.SetTexture("_BaseMap", b.Texture);
		b.Material.SetColor("_BaseColor", Color.white);
		b.Material.SetFloat("_Smoothness", 0.15f);
		Object.DontDestroyOnLoad(b.Material);
		return b.Material;
	}

	/// <summary>
	/// The page's model under the given parent: the shared rounded face mesh with the site's
	/// own page material, casting no shadows.
	/// </summary>
	internal static GameObject CreateModel(SiteDefinition site, Transform parent)
	{
		GameObject model = new(ModelName);
		model.transform.SetParent(parent, false);
		MeshFilter filter = model.AddComponent<MeshFilter>();
		// The mesh is built once and reused for every model after that.
		filter.sharedMesh = _mesh ?? (_mesh = BuildMesh());
		MeshRenderer renderer = model.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = MaterialOf(site);
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		return model;
	}

	/// <summary>
	/// Mounts the site's page when it has none yet. Once every <see cref="CheckInterval"/>
	/// seconds it checks the plan state and, when that changed, tells the surface and schedules
	/// a repaint. It then renders the page through its own camera while a paint is due.
	/// </summary>
	/// <param name="site">The site whose page this is.</param>
	/// <param name="wanted">Whether the page should be shown at all.</param>
	internal static void Tick(SiteDefinition site, bool wanted)
	{
		if (!wanted)
		{
			return;
		}

		Board board = Of(site);
		// Unity's null check is also true for a root that has been destroyed. Reset then unmounts
		// the leftover surface before a new page is mounted.
		if (board.Root == null)
		{
			Reset(site);
			if (!Mount(site, board))
			{
				// A failed mount is tried again on every later tick.
				return;
			}
		}

		// Unscaled time keeps the once-a-second check running when the game's time scale is zero.
		if (Time.unscaledTime >= board.NextCheck)
		{
			board.NextCheck = Time.unscaledTime + CheckInterval;
			string state = BuildPlan.WallState(site);
			if (state != board.LastState)
			{
				board.LastState = state;
				board.Surface.Emit("plan.changed", state);
				// This reopens the 60-frame paint window.
				board.PaintUntil = Time.frameCount + PaintFrames;
				Mod.Log("Project folder page repainted: " + site.Base.Id + ".");
			}
		}

		// For example, a mount at frame 1000 sets PaintUntil to 1060, so the camera renders at
		// frames 1000, 1005 and so on up to 1060: thirteen renders.
		if (Time.frameCount <= board.PaintUntil && Time.frameCount % PaintEvery == 0)
		{
			board.Camera.Render();
		}
	}

	/// <summary>Takes the page down on every site.</summary>
	internal static void Reset()
	{
		foreach (SiteDefinition site in Mod.Sites)
		{
			Reset(site);
		}
	}

	/// <summary>
	/// Takes down this site's page: unmounts its surface and destroys its render root, so that
	/// the next tick mounts a new one.
	/// </summary>
	private static void Reset(SiteDefinition site)
	{
		Board board = Of(site);
		// A site that has nothing mounted returns early, so calling Reset again does nothing.
		if (board.Surface == null && board.Root == null)
		{
			return;
		}

		Surfaces.Unmount(site.BoardSurfaceId);
		if (board.Root != null)
		{
			Object.Destroy(board.Root);
		}

		// The root is cleared right away, even though Destroy takes effect later, so the next Tick
		// sees no root and mounts again. The texture and material are kept, so the model keeps
		// showing the last page.
		board.Root = null;
		board.Camera = null;
		board.Surface = null;
		board.LastState = "";
		Mod.Log("Project folder page taken down: " + site.Base.Id + ".");
	}

	private static bool Mount(SiteDefinition site, Board board)
	{
		if (!Surfaces.Available)
		{
			Mod.Warn("Sideload Surfaces is missing; the project folder stays blank.");
			return false;
		}

		// The material must exist first, because creating it also creates the texture the camera
		// renders into.
		if (MaterialOf(site) == null)
		{
			return false;
		}

		// Each site's page renders at its own spot, offset by the site's index.
		int index = 0;
		// Sites are matched by reference. A site not found in Mod.Sites gets index Count, the spot
		// after every listed site.
		while (index < Mod.Sites.Count && !ReferenceEquals(Mod.Sites[index], site))
		{
			index++;
		}

		GameObject root = board.Root = new GameObject("Based_PlanBoard_" + site.BoardSurfaceId);
		root.transform.position = HiddenAt + BoardSpacing * index;
		Camera camera = board.Camera = root.AddComponent<Camera>();
		camera.orthographic = true;
		// An orthographic size of 1 makes the view 2 units tall. The canvas at distance 1 lies
		// between the near and far planes.
		camera.orthographicSize = 1f;
		camera.nearClipPlane = 0.1f;
		camera.farClipPlane = 5f;
		camera.clearFlags = CameraClearFlags.SolidColor;
		camera.backgroundColor = BoardColour;
		camera.allowHDR = false;
		camera.allowMSAA = false;
		camera.targetTexture = board.Texture;
		// Rendered only by Tick while a paint is due, never on its own.
		camera.enabled = false;

		GameObject canvasObject = new("Canvas");
		canvasObject.transform.SetParent(root.transform, false);
		Canvas canvas = canvasObject.AddComponent<Canvas>();
		// In camera space the canvas takes its size from the camera's target texture, and Plan
		// below is stretched to fill it.
		canvas.renderMode = RenderMode.ScreenSpaceCamera;
		canvas.worldCamera = camera;
		canvas.planeDistance = 1f;

		RectTransform plan = new GameObject("Plan").AddComponent<RectTransform>();
		plan.SetParent(canvasObject.transform, false);
		plan.anchorMin = Vector2.zero;
		plan.anchorMax = Vector2.one;
		plan.offsetMin = Vector2.zero;
		plan.offsetMax = Vector2.zero;

		// The surface asks for the plan's state itself, and is told when it changes (Tick).
		board.Surface = Surfaces.Mount(plan, site.BoardSurfaceId, "Based.Assets.based", 500f, null)
			.OnCall("plan.state", new Func<string, string>(_ => BuildPlan.WallState(site)));
		// LastState is emptied so the first poll after the mount reports the current state to the
		// new surface.
		board.LastState = "";
		board.PaintUntil = Time.frameCount + PaintFrames;
		Mod.Log("Project folder page mounted: " + site.Base.Id + ".");
		return true;
	}

	/// <summary>
	/// The page's face: a rounded rectangle of <see cref="Width"/> by <see cref="Height"/> at
	/// <see cref="Depth"/>. It is built as a fan around its centre, facing forward. A rim strip
	/// runs from each outline edge back to depth zero, with normals pointing outward. The UVs
	/// map the face onto the whole texture.
	/// </summary>
	private static Mesh BuildMesh()
	{
		// U runs against x: the right edge (x = 0.75) maps to u = 0 and the left edge to u = 1. V
		// runs from 0 at the bottom to 1 at the top.
		Vector2 Uv(Vector2 z) => new(0.5f - z.x / Width, 0.5f + z.y / Height);

		// The outline, corner by corner, each corner an arc of CornerSegments divisions around
		// its own centre, counter-clockwise.
		List<Vector2> rim = new();
		float halfWidth = Width / 2f;
		float halfHeight = Height / 2f;
		float cornerCut = CornerRadius;
		for (int corner = 0; corner < 4; corner++)
		{
			// Corners 0 to 3 are top-right, top-left, bottom-left and bottom-right. For corner 0
			// the arc centre is (0.72, 0.406).
			float x = corner is 0 or 3 ? halfWidth - cornerCut : -halfWidth + cornerCut;
			float y = corner < 2 ? halfHeight - cornerCut : -halfHeight + cornerCut;
			for (int step = 0; step <= CornerSegments; step++)
			{
				// Each corner sweeps its own quarter turn, and its 7 points run from step 0 to 6,
				// so the rim has 28 points. Corner 0 ends at (0.72, 0.436) and corner 1 starts at
				// (-0.72, 0.436), which makes the straight top edge between them.
				float angle = (corner + (float)step / CornerSegments) * (float)Math.PI / 2f;
				rim.Add(new Vector2(x + (float)Math.Cos(angle) * cornerCut,
					y + (float)Math.Sin(angle) * cornerCut));
			}
		}

		// Vertex 0 is the face's centre, and rim points become vertices 1 to 28.
		List<Vector3> positions = new() { new Vector3(0f, 0f, Depth) };
		List<Vector3> normals = new() { Vector3.forward };
		List<Vector2> uvs = new() { new Vector2(0.5f, 0.5f) };
		List<int> triangles = new();
		foreach (Vector2 rimPoint in rim)
		{
			positions.Add(new Vector3(rimPoint.x, rimPoint.y, Depth));
			normals.Add(Vector3.forward);
			uvs.Add(Uv(rimPoint));
		}

		for (int step = 0; step < rim.Count; step++)
		{
			triangles.Add(0);
			triangles.Add(1 + step);
			// The modulo closes the fan: the last triangle joins vertex 28 back to vertex 1.
			triangles.Add(1 + (step + 1) % rim.Count);
		}

		// One quad per outline edge, from the face back to depth zero, with its normal pointing
		// away from the face's middle.
		for (int step = 0; step < rim.Count; step++)
		{
			Vector2 from = rim[step];
			Vector2 to = rim[(step + 1) % rim.Count];
			Vector2 along = (to - from).normalized;
			// This turns the edge direction a quarter turn clockwise, which points outward for a
			// counter-clockwise outline. For example, the top edge runs along (-1, 0), which gives
			// (0, 1).
			Vector3 outward = new(along.y, -along.x, 0f);
			int start = positions.Count;
			positions.Add(new Vector3(from.x, from.y, Depth));
			positions.Add(new Vector3(to.x, to.y, Depth));
			positions.Add(new Vector3(to.x, to.y, 0f));
			positions.Add(new Vector3(from.x, from.y, 0f));
			for (int vertex = 0; vertex < 4; vertex++)
			{
				normals.Add(outward);
			}

			// The rim samples the texture just inside the face's edge.
			uvs.Add(Uv(from * 0.98f));
			// Scaling by 0.98 moves the sample toward the centre. For example, x = 0.75 becomes
			// 0.735, which gives u = 0.01 instead of 0.
			uvs.Add(Uv(to * 0.98f));
			uvs.Add(Uv(to * 0.98f));
			uvs.Add(Uv(from * 0.98f));
			// Each rim quad has its own four vertices, so its normals are not shared with the
			// face's.
			triangles.AddRange(new[]
				{ start + 2, start + 1, start, start + 2, start, start + 3 });
		}

		// The mesh has 1 + 28 face vertices plus 28 × 4 rim vertices, 141 in all.
		Mesh mesh = new()
		{
			name = ModelName,
			hideFlags = HideFlags.HideAndDontSave,
			vertices = positions.ToArray(),
			normals = normals.ToArray(),
			uv = uvs.ToArray(),
			triangles = triangles.ToArray()
		};
		mesh.RecalculateBounds();
		return mesh;
	}
}
