// Stand-in for the Unity engine's Mesh and BoneWeight (geometry kept in memory, real bounds and normals).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed partial class Mesh : Object
    {
        // Arrays are replaced, never changed in place, so copies of a mesh may share them.
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private int[][] _submeshes = { new int[0] };
        private string[] _blendShapes = new string[0];
        private Bounds _bounds;

        public Mesh() { }

        public bool isDynamic { get; private set; }
        /// <summary>
        /// Always true in this stub, whereas in Unity a mesh imported or uploaded without
        /// read/write access reports false and its vertex data cannot be read from script.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        // All submeshes' triangles in order; setting it makes a single submesh.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var sub in _submeshes) all.AddRange(sub); return all.ToArray(); }
            // No index is checked against the vertex count here, whereas Unity rejects a triangle
            // array that refers to vertices beyond vertexCount and logs an error.
            set { _submeshes = new[] { Copy(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => _submeshes.Length;
            set
            {
                var resized = new int[Math.Max(1, value)][];
                for (int i = 0; i < resized.Length; i++) resized[i] = i < _submeshes.Length ? _submeshes[i] : new int[0];
                _submeshes = resized;
            }
        }

        public int blendShapeCount => _blendShapes.Length;

        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // An index past the end grows subMeshCount to fit in this stub, whereas Unity logs an
            // error and leaves the mesh unchanged unless subMeshCount was raised first.
            if (submesh >= _submeshes.Length) subMeshCount = submesh + 1;
            var copy = (int[][])_submeshes.Clone();
            copy[submesh] = Copy(triangles);
            _submeshes = copy;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => _vertices = Copy(inVertices);
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => _normals = Copy(inNormals);

        /// <summary>
        /// Only channel 0 is kept and any other channel is ignored here, whereas Unity stores up to
        /// eight UV channels (0 to 7).
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) _uv = Copy(uvs); }

        public void MarkDynamic() => isDynamic = true;

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _uv = new Vector2[0];
            _colors = new Color[0]; _boneWeights = new BoneWeight[0]; _submeshes = new[] { new int[0] };
            _bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex; vertices shared by faces get smooth normals.
        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            foreach (var sub in _submeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    normals[a] += face; normals[b] += face; normals[c] += face;
                }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            _normals = normals;
        }

        // Tangents along the u direction of each triangle, orthogonalised against the normal.
        public void RecalculateTangents()
        {
            var tangents = new Vector4[_vertices.Length];
            if (_uv.Length == _vertices.Length && _normals.Length == _vertices.Length)
            {
                var sum = new Vector3[_vertices.Length];
                foreach (var sub in _submeshes)
                    for (int i = 0; i + 2 < sub.Length; i += 3)
                    {
                        int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                        Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                        Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-8f) continue;
                        var t = (e1 * d2.y - e2 * d1.y) / det;
                        sum[a] += t; sum[b] += t; sum[c] += t;
                    }
                for (int i = 0; i < tangents.Length; i++)
                {
                    var t = Vector3.ProjectOnPlane(sum[i], _normals[i]).normalized;
                    // w is always 1 here, whereas Unity stores the handedness of the tangent frame
                    // in w as 1 or -1, so a triangle with mirrored UVs gets -1 in Unity but 1 in
                    // this stub.
                    tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
                }
            }
            _tangents = tangents;
        }

        internal void CopyFrom(Mesh source)
        {
            if (source == null) { Clear(); return; }
            _vertices = source._vertices; _normals = source._normals; _tangents = source._tangents; _uv = source._uv;
            _colors = source._colors; _boneWeights = source._boneWeights; _bindposes = source._bindposes;
            _submeshes = source._submeshes; _blendShapes = source._blendShapes; _bounds = source._bounds;
        }

        private static T[] Copy<T>(T[] value) => value != null ? (T[])value.Clone() : new T[0];
    }
}
