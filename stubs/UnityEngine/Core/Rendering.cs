// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.Experimental.Rendering): Camera (real perspective math), lights, meshes, materials, textures, renderers and render settings as inert holders. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Soft = 2 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, BGRA32 = 14, RGBAHalf = 17 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum AnisotropicFiltering { Disable, ForceEnable = 2 }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, VeryHigh = 3 }

    public partial class Camera : Behaviour
    {
        // main: the first enabled camera tagged MainCamera, else the first enabled camera
        public static Camera main
        {
            get
            {
                // If no enabled camera carries the MainCamera tag, this stub falls back to any
                // enabled camera. Unity gives null in that case.
                var cams = FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToList();
                return cams.FirstOrDefault(c => c.tag == "MainCamera") ?? cams.FirstOrDefault();
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        /// <summary>
        /// Empty in this stub. Unity renders the camera's view into its target texture or the
        /// screen.
        /// </summary>
        public void Render() { }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        Ray ViewportPointToRay(Vector3 p)
        {
            var d = new Vector3((p.x * 2f - 1f) * TanHalf * aspect, (p.y * 2f - 1f) * TanHalf, 1f);
            var t = transform;
            return new Ray(t.position + t.rotation * (d * nearClipPlane), t.rotation * d);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0));
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform; var l = Quaternion.Inverse(t.rotation) * (p - t.position);
            float k = l.z != 0 ? 1f / (l.z * TanHalf) : 0f;
            return new Vector3((l.x * k / aspect + 1f) * 0.5f, (l.y * k + 1f) * 0.5f, l.z);
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public partial class Collider : Component { }
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        // world-space box around the eight transformed corners
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1))));
                return b;
            }
        }
    }

    public partial class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader named after it in this stub. Unity returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; props = new Dictionary<string, object>(source.props); keywords = new HashSet<string>(source.keywords); }
        T Get<T>(string n, T def) => props.TryGetValue(n, out var v) && v is T t ? t : def;
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetColor(string n, Color v) => props[n] = v;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTextureScale(string n, Vector2 v) => props[n + "_ST.s"] = v;
        public Vector2 GetTextureScale(string n) => Get(n + "_ST.s", Vector2.one);
        public void SetTextureOffset(string n, Vector2 v) => props[n + "_ST.o"] = v;
        public Vector2 GetTextureOffset(string n) => Get(n + "_ST.o", Vector2.zero);
        public void EnableKeyword(string k) => keywords.Add(k);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetVectorArray(string n, Vector4[] v) => props[n] = v.ToArray();
        internal void CopyFrom(MaterialPropertyBlock o) { props.Clear(); foreach (var kv in o.props) props[kv.Key] = kv.Value; }
    }

    public sealed partial class Mesh : Object
    {
        List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        List<Color> cols = new List<Color>();
        readonly List<Vector3>[] uvs = new List<Vector3>[8];
        int[] tris = new int[0];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Vector3[] vertices { get => verts.ToArray(); set => verts = value.ToList(); }
        public Vector3[] normals { get => norms.ToArray(); set => norms = value.ToList(); }
        public Vector2[] uv { get => (uvs[0] ?? new List<Vector3>()).Select(v => (Vector2)v).ToArray(); set => uvs[0] = value.Select(v => (Vector3)v).ToList(); }
        public int[] triangles { get => tris.ToArray(); set => tris = value.ToArray(); }
        public void SetVertices(List<Vector3> v) => verts = v.ToList();
        public void SetNormals(List<Vector3> v) => norms = v.ToList();
        public void SetColors(List<Color> v) => cols = v.ToList();
        public void SetUVs(int channel, List<Vector2> v) => uvs[channel] = v.Select(x => (Vector3)x).ToList();
        public void SetUVs(int channel, List<Vector3> v) => uvs[channel] = v.ToList();
        /// <summary>
        /// The submesh index is ignored, and a single triangle list replaces the previous one.
        /// Unity keeps separate triangle lists for each submesh.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => tris = t.ToArray();
        public void SetTriangles(List<int> t, int submesh) => tris = t.ToArray();
        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Count];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            norms = n.Select(v => v.normalized).ToList();
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => mats.ToArray(); set { mats = value.ToArray(); instanced = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = new[] { value }; instanced = false; } }
        // Reading materials gives this renderer its own copies, once.
        public Material[] materials
        {
            get { if (!instanced) { mats = mats.Select(m => m ? new Material(m) : m).ToArray(); instanced = true; } return mats.ToArray(); }
            set { mats = value.ToArray(); instanced = true; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock p) { block ??= new MaterialPropertyBlock(); block.CopyFrom(p); }
        public void GetPropertyBlock(MaterialPropertyBlock p) { if (block != null) p.CopyFrom(block); else p.CopyFrom(new MaterialPropertyBlock()); }
        // inert: the mesh bounds moved to the object's place
        public virtual Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                var b = m ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                // Only the center is transformed, and the size is scaled by lossyScale, so
                // rotation is ignored. Unity's bounds are a world axis-aligned box around the
                // rotated mesh.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale));
            }
        }
        internal override void Cloned() { instanced = false; block = null; }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public override Bounds bounds { get { var b = sharedMesh ? sharedMesh.bounds : default; return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale)); } }
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// Empty in this stub. Unity applies these limits to anisotropic filtering.
        /// </summary>
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { }
    }

    public partial class RenderTexture : Texture
    {
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// The depth and format arguments are ignored here, and only the width and height are kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { this.width = width; this.height = height; }
        /// <summary>
        /// This stub always builds a new texture. Unity reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        /// <summary>
        /// Empty in this stub. Unity returns the texture to its temporary pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public partial struct RenderParams
    {
        public Material material;
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public RenderParams(Material mat) { material = mat; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; }
    }

    // Nothing is drawn.
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : struct { }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
    }

    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static partial class DynamicGI { public static void UpdateEnvironment() { } }

    public static partial class ScalableBufferManager
    {
        public static float widthScaleFactor { get; private set; } = 1f;
        /// <summary>
        /// Only the width factor is stored, and h is ignored. Unity sets both the width and the
        /// height scale factors.
        /// </summary>
        public static void ResizeBuffers(float w, float h) { widthScaleFactor = w; }
    }

    // No screen to capture: a blank texture of the screen's size.
    public static partial class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }

    // No GPU: a request completes at once with the texture's RGBA32 bytes, blank since nothing is drawn.
    public partial struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError => data == null;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => new Unity.Collections.NativeArray<T>((T[])(object)data);
    }
    public static partial class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            // mipIndex and dstFormat are ignored here, and the buffer is always the full texture
            // size at four bytes per pixel. Unity converts the data to the requested format and
            // mip level.
            var rq = new AsyncGPUReadbackRequest { data = new byte[src.width * src.height * 4] };
            callback?.Invoke(rq);
            return rq;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8 }
}
