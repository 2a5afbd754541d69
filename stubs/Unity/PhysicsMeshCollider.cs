// Stand-in for the Unity engine's MeshCollider (tested as the oriented box around its mesh's vertices).
namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        private Mesh m_BoundsOf;
        private int m_BoundsCount = -1;
        private Bounds m_LocalBounds;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                m_BoundsOf = null;
            }
        }

        public bool convex { get; set; }

        private Bounds LocalBounds
        {
            get
            {
                if (m_Mesh == null)
                    return new Bounds(Vector3.zero, Vector3.zero);
                if (m_BoundsOf != m_Mesh || m_BoundsCount != m_Mesh.vertexCount)
                {
                    Vector3[] vertices = m_Mesh.vertices;
                    var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
                    foreach (Vector3 v in vertices)
                        b.Encapsulate(v);
                    m_LocalBounds = b;
                    m_BoundsOf = m_Mesh;
                    m_BoundsCount = m_Mesh.vertexCount;
                }
                return m_LocalBounds;
            }
        }

        /// <summary>
        /// Unlike Unity, which tests the mesh's own triangles (or their convex hull when convex is
        /// set), this stub uses the box around the mesh's vertices, and convex has no effect.
        /// </summary>
        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Bounds local = LocalBounds;
            Vector3 s = transform.lossyScale;
            return new Shape
            {
                Kind = 1,
                Center = PosePoint(position, rotation, local.center),
                Rotation = rotation,
                HalfExtents = new Vector3(Mathf.Abs(local.extents.x * s.x), Mathf.Abs(local.extents.y * s.y), Mathf.Abs(local.extents.z * s.z))
            };
        }
    }
}
