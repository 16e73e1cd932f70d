// Stand-in for the Unity engine (UnityEngine.UIElements): custom drawing (MeshGenerationContext, MeshWriteData, Vertex, Painter2D) and VectorImage. Inert: calls are accepted, nothing is drawn. Not Unity; plain holder/logic for this program.

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps the UIElements drawing API without drawing anything: Painter2D path calls,
    /// SetNextVertex, SetNextIndex and DrawVectorImage have empty bodies, unlike Unity, which
    /// tessellates and renders them; Allocate only records the requested counts.
    /// </summary>
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum FillRule { NonZero, OddEven }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public sealed partial class VectorImage : ScriptableObject
    {
        public float width { get; internal set; }
        public float height { get; internal set; }
    }

    public partial struct Vertex
    {
        public static readonly float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public sealed partial class MeshWriteData
    {
        public int vertexCount { get; internal set; }
        public int indexCount { get; internal set; }
        public Rect uvRegion { get; internal set; } = new Rect(0f, 0f, 1f, 1f);
        public void SetNextVertex(Vertex vertex) { }
        public void SetNextIndex(ushort index) { }
    }

    public partial class Painter2D
    {
        public Color fillColor { get; set; } = Color.black;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
    }

    public partial class MeshGenerationContext
    {
        static readonly Painter2D painter = new Painter2D();
        public VisualElement visualElement { get; private set; }
        public Painter2D painter2D => painter;
        internal MeshGenerationContext(VisualElement e) { visualElement = e; }

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
            => new MeshWriteData { vertexCount = vertexCount, indexCount = indexCount };

        public void DrawVectorImage(VectorImage vectorImage, Vector2 offset, Angle rotationAngle, Vector2 scale) { }
    }
}
