// Stand-in for the Unity engine's rendering surface: cameras, textures, sprites, materials, meshes, renderers, animators and debug drawing (plain .NET replacement; not the engine; nothing is drawn).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
	public enum ShadowCastingMode { Off, On }
	public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine {
	public enum HideFlags { None, DontSave }

	// Projection only (for screen/world conversions); Render draws nothing.
	public class Camera : Behaviour {
		/// <summary>
		/// Fixed at 60 degrees here; Unity's fieldOfView is settable, with 60 as its default.
		/// </summary>
		const float fieldOfView = 60f;
		float? fixedAspect;
		public bool orthographic;
		public float orthographicSize = 5f, nearClipPlane = 0.3f, farClipPlane = 1000f;
		public Rect rect = new Rect(0, 0, 1, 1);
		public RenderTexture targetTexture;

		public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")); } }
		public float aspect { get { return fixedAspect ?? PixelWidth / PixelHeight; } set { fixedAspect = value; } }
		public void ResetAspect() { fixedAspect = null; }
		public void Render() { }

		float PixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width * rect.width; } }
		float PixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height * rect.height; } }
		// Half the height of the view at distance z in front of the camera.
		float HalfHeight(float z) { return orthographic ? orthographicSize : z * MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); }

		internal Vector3 WorldToScreenPoint(Vector3 p) {
			Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
			float h = HalfHeight(l.z);
			return new Vector3((l.x / (h * aspect) + 1f) * 0.5f * PixelWidth, (l.y / h + 1f) * 0.5f * PixelHeight, l.z);
		}
		public Vector3 ScreenToWorldPoint(Vector3 s) {
			float h = HalfHeight(s.z);
			Vector3 l = new Vector3((s.x / PixelWidth * 2f - 1f) * h * aspect, (s.y / PixelHeight * 2f - 1f) * h, s.z);
			return transform.position + transform.rotation * l;
		}
		public Ray ScreenPointToRay(Vector3 s) {
			Vector3 a = ScreenToWorldPoint(new Vector3(s.x, s.y, nearClipPlane)), b = ScreenToWorldPoint(new Vector3(s.x, s.y, nearClipPlane + 1f));
			return new Ray(a, b - a);
		}
	}

	public class RenderTexture : Texture {
		/// <summary>
		/// IsCreated is true from construction here, while in Unity a new RenderTexture reports
		/// false until Create is called or it is first used.
		/// </summary>
		bool created = true;
		public HideFlags hideFlags;
		/// <summary>
		/// The depth argument is ignored; in Unity it sets the bit count of the depth buffer.
		/// </summary>
		public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
		public void Release() { created = false; }
		public bool IsCreated() { return created; }
	}

	// Images are PNG bytes: LoadImage takes the size from the PNG header and keeps the bytes; EncodeToPNG gives them back
	// (or a blank transparent PNG of the texture's size). Pixels are not decoded.
	public partial class Texture2D {
		byte[] png;
		public bool LoadImage(byte[] data) {
			// Only the PNG signature is accepted, so JPG data, which Unity's LoadImage also takes,
			// gives false here.
			if (data == null || data.Length < 24 || BinaryPrimitives.ReadUInt64BigEndian(data) != 0x89504E470D0A1A0AUL) return false;
			width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
			height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
			png = data;
			return true;
		}
		public byte[] EncodeToPNG() {
			// Returns the very array given to LoadImage, not a fresh encoding of the pixels as in
			// Unity.
			if (png != null) return png;
			var file = new MemoryStream();
			file.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
			var header = new byte[13];
			BinaryPrimitives.WriteInt32BigEndian(header, width);
			BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
			header[8] = 8; header[9] = 6;
			Chunk(file, "IHDR", header);
			var pixels = new MemoryStream();
			using (var z = new ZLibStream(pixels, CompressionLevel.Fastest)) z.Write(new byte[height * (1 + 4 * width)]);
			Chunk(file, "IDAT", pixels.ToArray());
			Chunk(file, "IEND", new byte[0]);
			return file.ToArray();
		}
		static void Chunk(Stream s, string type, byte[] data) {
			byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			var n = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
			s.Write(n);
			s.Write(body);
			uint crc = ~0u;
			foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
			BinaryPrimitives.WriteUInt32BigEndian(n, ~crc);
			s.Write(n);
		}
	}

	public class Sprite : Object {
		Sprite() { }
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Rect textureRect { get { return rect; } }
		/// <summary>
		/// The pivot argument is dropped; Unity keeps it on the sprite.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, rect = rect }; }
	}

	// Keeps its properties by name; color is "_Color" and mainTexture "_MainTex".
	public class Material : Object {
		readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
		readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
		internal Material() { }
		public Material(Material source) {
			name = source.name;
			colors = new Dictionary<string, Color>(source.colors);
			textures = new Dictionary<string, Texture>(source.textures);
		}
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return textures.TryGetValue("_MainTex", out var t) ? t : null; } set { SetTexture("_MainTex", value); } }
		public void SetColor(string property, Color value) { colors[property] = value; }
		public Color GetColor(string property) { return colors.TryGetValue(property, out var c) ? c : Color.white; }
		public void SetTexture(string property, Texture value) { textures[property] = value; }
	}

	public class Mesh : Object {
		Vector3[] verts = new Vector3[0];
		int[] tris = new int[0];
		Color[] cols = new Color[0];
		internal Bounds bounds;
		public IndexFormat indexFormat;
		public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); } }
		public int[] triangles { get { return (int[])tris.Clone(); } set { tris = (int[])value.Clone(); RecalculateBounds(); } }
		public Color[] colors { get { return (Color[])cols.Clone(); } set { cols = (Color[])value.Clone(); } }
		public void SetVertices(List<Vector3> v) { verts = v.ToArray(); }
		/// <summary>
		/// The submesh argument is ignored: the indices replace the one triangle list, where Unity
		/// keeps one list per submesh.
		/// </summary>
		public void SetTriangles(List<int> t, int submesh) { tris = t.ToArray(); RecalculateBounds(); }
		public void SetColors(List<Color> c) { cols = c.ToArray(); }
		public void MarkDynamic() { }
		public void Clear() { verts = new Vector3[0]; tris = new int[0]; cols = new Color[0]; bounds = new Bounds(); }
		public void RecalculateBounds() {
			bounds = verts.Length == 0 ? new Bounds() : new Bounds(verts[0], Vector3.zero);
			foreach (var v in verts) bounds.Encapsulate(v);
		}
		internal Mesh Copy() { return new Mesh { name = name, verts = verts, tris = tris, cols = cols, bounds = bounds }; }
	}

	public class MeshFilter : Component {
		Mesh shared;
		bool own;
		public Mesh sharedMesh { get { return shared; } set { shared = value; own = false; } }
		// The first read of mesh gives this filter its own copy of the shared mesh.
		public Mesh mesh {
			get { if (!own) { shared = shared == null ? new Mesh() : shared.Copy(); own = true; } return shared; }
			set { shared = value; own = true; }
		}
	}

	public class Renderer : Component {
		Material shared;
		bool own;
		public bool enabled = true;
		public bool receiveShadows = true;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		public Material sharedMaterial { get { return shared; } set { shared = value; own = false; } }
		// The first read of material gives this renderer its own copy of the shared material.
		public Material material {
			get { if (!own) { shared = shared == null ? new Material() : new Material(shared); own = true; } return shared; }
			set { shared = value; own = true; }
		}
		// Nothing is drawn, so an enabled renderer on an active object counts as seen.
		public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
		public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }
		public Matrix4x4 worldToLocalMatrix { get { return transform.worldToLocalMatrix; } }
		// World box around the mesh of the MeshFilter beside it (a point at the position without one).
		public Bounds bounds {
			get {
				Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
				Bounds local = m != null ? m.bounds : new Bounds();
				Matrix4x4 w = localToWorldMatrix;
				var b = new Bounds(w.MultiplyPoint3x4(local.center), Vector3.zero);
				for (int i = 0; i < 8; i++)
					b.Encapsulate(w.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
				return b;
			}
		}
	}

	public class MeshRenderer : Renderer { }

	public class SpriteRenderer : Renderer {
		public Sprite sprite;
		public Color color = Color.white;
	}

	public class Light : Behaviour { }

	public class Animator : Behaviour {
		/// <summary>
		/// Does nothing; in Unity it switches the animator to the named state.
		/// </summary>
		public void Play(string stateName, int layer, float normalizedTime) { }
	}

	public static class Graphics {
		/// <summary>
		/// Neither overload copies any pixels; Unity's Blit draws the source into dest, through the
		/// material if one is given.
		/// </summary>
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
	}

	// Keeps the lines of the last gizmo pass (Engine.DrawGizmos) instead of drawing them.
	public static class Gizmos {
		public static Color color = Color.white;
		public static readonly List<(Vector3 from, Vector3 to, Color color)> lines = new List<(Vector3, Vector3, Color)>();
		public static void DrawLine(Vector3 from, Vector3 to) { lines.Add((from, to, color)); }
	}

	public static class GUI {
		public static Color color = Color.white;
	}

	public static class GUILayout {
		public static void Label(string text) { }
	}
}
