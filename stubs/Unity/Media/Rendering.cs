// Plain stand-in for the Unity engine, written from this project's callers: shaders, materials, meshes, renderers and lights that hold their data and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum LineAlignment { View }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> shaders = new();

        /// <summary>
        /// This is fixed at true, whereas in Unity it depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;

        // Every shader name is available in this engine; each name gives one shared shader.
        public static Shader Find(string name)
        {
            // An unknown name still gets a new shader here. Unity's Shader.Find returns null for a
            // shader it can't find.
            if (!shaders.TryGetValue(name, out Shader shader) || !shader) shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
            return id;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new();

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; values = new(source.values); }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// This is true only for properties that were set on this material. Unity also answers true
        /// for any property that the material's shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        int[] _triangles = Array.Empty<int>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }

        // As in the engine, triangles that reference missing vertices are refused with an error, and assigning them recalculates the bounds.
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                foreach (int i in value)
                    if (i < 0 || i >= _vertices.Length) { Console.Error.WriteLine("Failed setting triangles of mesh " + name + ": vertex " + i + " is out of bounds."); return; }
                _triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { Material[] m = shared.Length > 0 ? (Material[])shared.Clone() : new Material[1]; m[0] = value; shared = m; }
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? null : new MaterialPropertyBlock { values = new(properties.values) };
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set { Vector3[] p = new Vector3[Math.Max(0, value)]; Array.Copy(positions, p, Math.Min(p.Length, positions.Length)); positions = p; }
        }

        public void SetPositions(Vector3[] positions)
        {
            Vector3[] p = (Vector3[])this.positions.Clone();
            Array.Copy(positions, p, Math.Min(p.Length, positions.Length));
            this.positions = p;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
