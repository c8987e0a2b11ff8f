// Stand-in for the engine's look components, written from the mod's calls. Nothing is drawn:
// each keeps what it is given, for the tests to read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) { m_colors[name] = value; }

        public Color GetColor(string name)
        {
            Color c;
            return m_colors.TryGetValue(name, out c) ? c : default(Color);
        }
    }

    public class Renderer : Component
    {
        [NonSerialized] Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public bool enabled { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.m_colors = new Dictionary<string, Color>(m_colors); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_colors = new Dictionary<string, Color>(properties.m_colors); }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get { return m_positions.Length; } set { Array.Resize(ref m_positions, Math.Max(0, value)); } }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < m_positions.Length) m_positions[index] = position;
        }

        public Vector3 GetPosition(int index) { return m_positions[index]; }
    }

    // With autodestruct, its object is destroyed once the trail has faded: `time` seconds
    // after it last moved.
    public sealed class TrailRenderer : Renderer
    {
        [NonSerialized] Vector3 m_last;
        [NonSerialized] float m_still;

        public bool autodestruct { get; set; }
        public float time { get; set; } = 5f;

        internal override void EngineStep(float dt)
        {
            Vector3 p = transform.position;
            m_still = p == m_last ? m_still + dt : 0f;
            m_last = p;
            if (autodestruct && m_still >= time) Object.Destroy(gameObject);
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// The getter returns the stored array itself, while Unity's vertices and colors return a
        /// fresh copy on every read; here, writing into the returned array changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public int vertexCount { get { return vertices.Length; } }

        internal Mesh Copy()
        {
            return new Mesh { name = name, vertices = (Vector3[])vertices.Clone(), colors = (Color[])colors.Clone() };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
