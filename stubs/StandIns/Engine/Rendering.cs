// Stands in for the Unity engine's rendering types (Mesh, Renderer and its kinds, Material,
// Shader, Texture, Texture2D, Sprite). Nothing is drawn: these only hold the data the plug-in
// reads and writes (blend shapes and their weights, material properties, line points).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Mesh : Object
    {
        private class Frame
        {
            public float Weight;
            public Vector3[] Vertices, Normals, Tangents;
        }

        private class BlendShape
        {
            public string Name;
            public readonly List<Frame> Frames = new List<Frame>();
        }

        private Vector3[] _vertices = new Vector3[0];
        private readonly List<BlendShape> _shapes = new List<BlendShape>();

        public Mesh()
        {
            name = "";
        }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public int vertexCount => _vertices.Length;
        public int blendShapeCount => _shapes.Count;

        private BlendShape Shape(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= _shapes.Count)
                throw new ArgumentOutOfRangeException(nameof(shapeIndex));
            return _shapes[shapeIndex];
        }

        private Frame GetFrame(int shapeIndex, int frameIndex)
        {
            var frames = Shape(shapeIndex).Frames;
            if (frameIndex < 0 || frameIndex >= frames.Count)
                throw new ArgumentOutOfRangeException(nameof(frameIndex));
            return frames[frameIndex];
        }

        public string GetBlendShapeName(int shapeIndex) => Shape(shapeIndex).Name;
        public int GetBlendShapeFrameCount(int shapeIndex) => Shape(shapeIndex).Frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => GetFrame(shapeIndex, frameIndex).Weight;

        public int GetBlendShapeIndex(string blendShapeName) =>
            _shapes.FindIndex(s => s.Name == blendShapeName);

        // Copies the frame's deltas into the arrays given; null arrays are skipped.
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex,
            Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = GetFrame(shapeIndex, frameIndex);
            CopyDeltas(f.Vertices, deltaVertices);
            CopyDeltas(f.Normals, deltaNormals);
            CopyDeltas(f.Tangents, deltaTangents);
        }

        private static void CopyDeltas(Vector3[] from, Vector3[] to)
        {
            if (to == null)
                return;
            for (int i = 0; i < to.Length; i++)
                to[i] = from != null && i < from.Length ? from[i] : Vector3.zero;
        }

        // Adds a frame to the named shape, creating the shape if it is new.
        public void AddBlendShapeFrame(string shapeName, float frameWeight,
            Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vertexCount)
                throw new ArgumentException("Blend shape deltas must have one entry per vertex");
            var shape = _shapes.Find(s => s.Name == shapeName);
            if (shape == null)
            {
                shape = new BlendShape { Name = shapeName };
                _shapes.Add(shape);
            }
            shape.Frames.Add(new Frame
            {
                Weight = frameWeight,
                Vertices = (Vector3[])deltaVertices.Clone(),
                Normals = (Vector3[])deltaNormals?.Clone(),
                Tangents = (Vector3[])deltaTangents?.Clone(),
            });
        }
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        private ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        private bool _receiveShadows = true;
        // Materials this renderer made or was given as its own; a clone makes its own again.
        [NonSerialized] private List<Material> _owned = new List<Material>();

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => _shadowCastingMode;
            set => _shadowCastingMode = value;
        }

        public bool receiveShadows
        {
            get => _receiveShadows;
            set => _receiveShadows = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // The first read replaces each shared material with this renderer's own copy.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                    Instance(i);
                return (Material[])_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                _owned.AddRange(_materials);
            }
        }

        public Material material
        {
            get => _materials.Length > 0 ? Instance(0) : null;
            set
            {
                SetFirst(value);
                _owned.Add(value);
            }
        }

        private Material Instance(int i)
        {
            var m = _materials[i];
            if (m != null && !_owned.Contains(m))
            {
                m = new Material(m) { name = m.name + " (Instance)" };
                _materials[i] = m;
                _owned.Add(m);
            }
            return m;
        }

        private void SetFirst(Material m)
        {
            if (_materials.Length == 0)
                _materials = new Material[1];
            _materials[0] = m;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh _sharedMesh;
        private Transform[] _bones = new Transform[0];
        private Transform _rootBone;
        // Per-renderer weights, one per blend shape of the mesh (the cloner copies the array).
        private float[] _weights = new float[0];

        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set => _sharedMesh = value;
        }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Transform rootBone
        {
            get => _rootBone;
            set => _rootBone = value;
        }

        // Resizes the weights to the mesh's current shape count, keeping existing values.
        private float[] Weights()
        {
            int n = _sharedMesh != null ? _sharedMesh.blendShapeCount : 0;
            if (_weights.Length != n)
                Array.Resize(ref _weights, n);
            return _weights;
        }

        public float GetBlendShapeWeight(int index)
        {
            var w = Weights();
            return index >= 0 && index < w.Length ? w[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            var w = Weights();
            if (index >= 0 && index < w.Length)
                w[index] = value;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        private bool _useWorldSpace = true;
        private bool _loop;
        private float _startWidth = 1f;
        private float _endWidth = 1f;
        private Color _startColor = new Color(1f, 1f, 1f, 1f);
        private Color _endColor = new Color(1f, 1f, 1f, 1f);

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        // Sets up to positionCount points; the count itself does not change.
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Length; i++)
                _positions[i] = positions[i];
        }

        public bool useWorldSpace { get => _useWorldSpace; set => _useWorldSpace = value; }
        public bool loop { get => _loop; set => _loop = value; }
        public float startWidth { get => _startWidth; set => _startWidth = value; }
        public float endWidth { get => _endWidth; set => _endWidth = value; }
        public Color startColor { get => _startColor; set => _startColor = value; }
        public Color endColor { get => _endColor; set => _endColor = value; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        private Shader(string name)
        {
            this.name = name;
        }

        // Any name is found; the same name gives the same shader.
        public static Shader Find(string name)
        {
            lock (Shaders)
            {
                // Unity's Shader.Find returns null when no shader has the name, but this one
                // creates a shader for any name, so a lookup never fails here.
                if (!Shaders.TryGetValue(name, out var s))
                {
                    s = new Shader(name);
                    Shaders[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (PropertyIds)
            {
                if (!PropertyIds.TryGetValue(name, out int id))
                {
                    id = PropertyIds.Count + 1;
                    PropertyIds[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        // Colours are kept as vectors, as Unity does.
        private Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        /// <summary>
        /// The shader argument is dropped. This material keeps no shader, while a Unity material
        /// holds the shader it was made with.
        /// </summary>
        public Material(Shader shader)
        {
            name = "";
        }

        public Material(Material source)
        {
            name = source.name;
            _floats = new Dictionary<int, float>(source._floats);
            _vectors = new Dictionary<int, Vector4>(source._vectors);
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// This is true only once a value has been set on this material. Unity answers from the
        /// shader, so a property the shader defines counts there even before anything sets it.
        /// </summary>
        public bool HasProperty(int nameID) =>
            _floats.ContainsKey(nameID) || _vectors.ContainsKey(nameID) || _textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;

        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out var v) ? v : new Vector4(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID)
        {
            var v = GetVector(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;

        // Tiling and offset live in the vector property name + "_ST" as (scale.x, scale.y, offset.x, offset.y).
        private Vector4 GetST(string name)
        {
            int id = Shader.PropertyToID(name + "_ST");
            return _vectors.TryGetValue(id, out var v) ? v : new Vector4(1f, 1f, 0f, 0f);
        }

        public Vector2 GetTextureScale(string name)
        {
            var st = GetST(name);
            return new Vector2(st.x, st.y);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = GetST(name);
            SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            var st = GetST(name);
            SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w));
        }
    }

    public class Texture : Object
    {
        private int _width;
        private int _height;
        private FilterMode _filterMode = FilterMode.Bilinear;

        protected Texture(int width, int height)
        {
            name = "";
            _width = width;
            _height = height;
        }

        public virtual int width => _width;
        public virtual int height => _height;

        public FilterMode filterMode
        {
            get => _filterMode;
            set => _filterMode = value;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height)
        {
        }
    }

    public class Sprite : Object
    {
        private Texture2D _texture;

        private Sprite()
        {
            name = "";
        }

        /// <summary>
        /// Only the texture is kept here, and rect, pivot and pixelsPerUnit are ignored. A Unity
        /// sprite stores all three and reports them back.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { _texture = texture };
        }

        public Texture2D texture => _texture;
    }
}
