// Stand-in for the Unity engine's rendering objects (shaders, materials, renderers, lights, cameras); they hold values and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum BlendOp { Add, Subtract, ReverseSubtract, Min, Max }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();

        /// <summary>
        /// Always reports support in this stub, unlike Unity, where isSupported is false for a
        /// shader that cannot run on the current graphics device.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue = (int)RenderQueue.Geometry;
        // The lit Standard shader's slots that the plug-in fills on it.
        internal static readonly string[] StandardSlots = { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_EmissionColor", "_Glossiness", "_Metallic" };

        private Shader(string name) { this.name = name; }

        // Every name gives a shader; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // A name with no shader behind it still gets one here, unlike Unity, whose Shader.Find
            // returns null for a shader it cannot find.
            if (!Shaders.TryGetValue(name, out var shader) || shader == null) Shaders[name] = shader = new Shader(name);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) { id = Names.Count + 1; Ids[name] = id; Names.Add(name); }
            return id;
        }

        internal static string IdToName(int id) => id > 0 && id <= Names.Count ? Names[id - 1] : "#" + id;
    }

    public partial class Material : Object
    {
        private Shader _shader;
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, int> _ints = new Dictionary<string, int>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private List<string> _keywords = new List<string>();
        private int _renderQueue = -1;

        public Material(Shader shader) { _shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            _shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => _shader; set => _shader = value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        // -1 means "from the shader", as in Unity.
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : _shader != null ? _shader.renderQueue : (int)RenderQueue.Geometry;
            set => _renderQueue = value;
        }

        public string[] shaderKeywords { get => _keywords.ToArray(); set => _keywords = new List<string>(value ?? new string[0]); }
        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string value)
        {
            if (string.IsNullOrEmpty(value)) _tags.Remove(tag); else _tags[tag] = value;
        }

        // A material has every property its values were set for, plus the main color and texture
        // that every shader here declares (Material.color and mainTexture address them).
        public bool HasProperty(string name) =>
            name == "_Color" || name == "_MainTex" || (shader?.name == "Standard" && Array.IndexOf(Shader.StandardSlots, name) >= 0) || _colors.ContainsKey(name) || _floats.ContainsKey(name) ||
            _ints.ContainsKey(name) || _textures.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));

        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) =>
            _colors.TryGetValue(name, out var value) ? value : Color.white;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));

        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) =>
            _floats.TryGetValue(name, out var value) ? value : _ints.TryGetValue(name, out var i) ? i : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));

        public void SetInt(string name, int value) => _ints[name] = value;
        public void SetInt(int nameID, int value) => SetInt(Shader.IdToName(nameID), value);
        public int GetInt(string name) =>
            _ints.TryGetValue(name, out var value) ? value : _floats.TryGetValue(name, out var f) ? (int)f : 0;
        public int GetInt(int nameID) => GetInt(Shader.IdToName(nameID));

        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var value) ? value : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));

        public void SetTextureOffset(string name, Vector2 value) => _offsets[name] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.IdToName(nameID), value);
        public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(name, out var value) ? value : Vector2.zero;
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(Shader.IdToName(nameID));

        public void SetTextureScale(string name, Vector2 value) => _scales[name] = value;
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.IdToName(nameID), value);
        public Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out var value) ? value : Vector2.one;
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(Shader.IdToName(nameID));

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            GetTexturePropertyNames(names);
            return names.ToArray();
        }

        /// <summary>
        /// Lists _MainTex first and then each texture name set on this material, whatever its
        /// shader. Unity instead lists the texture properties that the material's shader declares.
        /// </summary>
        public void GetTexturePropertyNames(List<string> outNames)
        {
            outNames.Clear();
            outNames.Add("_MainTex");
            foreach (var name in _textures.Keys) if (name != "_MainTex") outNames.Add(name);
        }

        // Copies every property value, keyword, tag and the render queue; the shader stays.
        public void CopyPropertiesFromMaterial(Material mat)
        {
            _colors = new Dictionary<string, Color>(mat._colors);
            _floats = new Dictionary<string, float>(mat._floats);
            _ints = new Dictionary<string, int>(mat._ints);
            _textures = new Dictionary<string, Texture>(mat._textures);
            _offsets = new Dictionary<string, Vector2>(mat._offsets);
            _scales = new Dictionary<string, Vector2>(mat._scales);
            _tags = new Dictionary<string, string>(mat._tags);
            _keywords = new List<string>(mat._keywords);
            _renderQueue = mat._renderQueue;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Clear() => _values.Clear();

        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => _values.TryGetValue(name, out var value) && value is Color c ? c : Color.clear;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));

        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => _values.TryGetValue(name, out var value) && value is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));

        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var value) ? value as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));

        public bool HasProperty(string name) => _values.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other != null) foreach (var pair in other._values) _values[pair.Key] = pair.Value;
        }
    }

    public partial class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        private bool _instanced;
        private MaterialPropertyBlock _block;
        private Dictionary<int, MaterialPropertyBlock> _slotBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; _instanced = false; }
        }

        // The first read copies the shared materials into instances owned by this renderer.
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _materials = Array.ConvertAll(_materials, m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null);
                    _instanced = true;
                }
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get { var all = materials; return all.Length > 0 ? all[0] : null; }
            set => sharedMaterial = value;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        protected virtual Bounds MeshBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// The setter ignores its value in this stub, unlike Unity, where setting localBounds
        /// overrides the bounds the renderer reports.
        /// </summary>
        public virtual Bounds localBounds { get => MeshBounds(); set { } }

        // World-space box around the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var matrix = localToWorldMatrix;
                var world = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(matrix.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(_slotBlocks.TryGetValue(materialIndex, out var block) ? block : null);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _slotBlocks.Remove(materialIndex); return; }
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            _slotBlocks[materialIndex] = block;
        }
    }

    public partial class LODGroup : Component
    {
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = new Transform[0];
        private Dictionary<int, float> _weights = new Dictionary<int, float>();
        private Bounds _localBounds;
        private bool _hasLocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        protected override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        public override Bounds localBounds
        {
            get => _hasLocalBounds ? _localBounds : MeshBounds();
            set { _localBounds = value; _hasLocalBounds = true; }
        }

        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;

        // Copies the shared mesh in its rest pose (nothing is animated here).
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale is ignored, and weights set through SetBlendShapeWeight are not applied to the
        /// copy. Unity bakes the current skinned pose with its blend shapes.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.CopyFrom(sharedMesh);
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool generateLightingData { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);

        public int positionCount
        {
            get => _positions.Length;
            set { var resized = new Vector3[Math.Max(0, value)]; Array.Copy(_positions, resized, Math.Min(_positions.Length, resized.Length)); _positions = resized; }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
    }

    public static partial class Graphics
    {
        // Copies the source's pixels into the destination, resampled to its size.
        public static void Blit(Texture source, RenderTexture dest) => Texture.CopyPixels(source, dest);
    }
}
