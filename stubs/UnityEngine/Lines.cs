// Stand-in for the Unity engine: renderers, line renderers, shaders, materials and the rendering enums.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        // Sets as many positions as both the array and positionCount hold.
        public void SetPositions(Vector3[] positions) =>
            System.Array.Copy(positions, _positions, Mathf.Min(positions.Length, _positions.Length));

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Find builds a new Shader on every call, so two lookups of one name give two different
        /// objects, where Unity returns the same loaded shader.
        /// </summary>
        private Shader(string name) => this.name = name;

        // Only the built-in shaders the plug-in asks for exist here.
        public static Shader Find(string name) =>
            name == "Hidden/Internal-Colored" || name == "Sprites/Default" ? new Shader(name) : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints = new();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = (int)Rendering.RenderQueue.Geometry;
        public void SetInt(string name, int value) => _ints[name] = value;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum RenderQueue { Geometry = 2000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
