// Stand-in for the Unity engine's colliders, rigid bodies and layers (simple geometry: spheres, capsules, boxes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics types with simple geometry: each collider turns its transform and
    /// world scale into a world-space shape, a point, segment or oriented box grown by a radius,
    /// and every collider and rigid body is added to a static list by its constructor.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        public float staticFriction { get; set; } = 0.6f;
        public float dynamicFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    /// <summary>A collider's shape in world space: a core (point, segment or oriented box) grown by a radius.</summary>
    internal struct Shape
    {
        public int Kind; // 0 sphere/capsule (segment A-B), 1 box
        public Vector3 A, B;
        public float Radius;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 HalfExtents;
    }

    public partial class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();
        private bool m_Enabled = true;
        private PhysicsMaterial m_Material;

        protected Collider() { s_All.Add(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }

        public PhysicsMaterial material
        {
            // When a material is already set, this returns that same object without copying it.
            // Unity instead gives the collider its own copy. Here the shared and per-collider
            // materials are one field.
            get => m_Material ?? (m_Material = new PhysicsMaterial(name + " (Instance)"));
            set => m_Material = value;
        }

        public PhysicsMaterial sharedMaterial { get => m_Material; set => m_Material = value; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal bool IsLive => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.m_ActiveInHierarchy;

        /// <summary>The shape placed at the given pose (the transform's own by default).</summary>
        internal virtual Shape GetShape(Vector3 position, Quaternion rotation) =>
            new Shape { Kind = 0, A = position, B = position, Radius = 0f };

        internal Shape GetShape() => GetShape(transform.position, transform.rotation);

        public Bounds bounds => Physics.ShapeBounds(GetShape());

        /// <summary>The point on the collider nearest to <paramref name="position"/>; the position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => Physics.ClosestPointOnShape(GetShape(), position);

        /// <summary>World transform of a local point at a given pose, with the transform's world scale.</summary>
        internal Vector3 PosePoint(Vector3 position, Quaternion rotation, Vector3 local) =>
            position + rotation * Vector3.Scale(transform.lossyScale, local);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            Vector3 c = PosePoint(position, rotation, center);
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return new Shape { Kind = 0, A = c, B = c, Radius = r };
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>The axis of the capsule's height: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Mathf.Abs(s[direction]);
            float radiusScale = 0f;
            for (int i = 0; i < 3; i++)
                if (i != direction)
                    radiusScale = Mathf.Max(radiusScale, Mathf.Abs(s[i]));
            float r = radius * radiusScale;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = PosePoint(position, rotation, center);
            Vector3 worldAxis = rotation * axis * half;
            return new Shape { Kind = 0, A = c - worldAxis, B = c + worldAxis, Radius = r };
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            return new Shape
            {
                Kind = 1,
                Center = PosePoint(position, rotation, center),
                Rotation = rotation,
                HalfExtents = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f
            };
        }
    }

    public partial class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();

        public Rigidbody() { s_All.Add(this); }

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Every mode but VelocityChange scales by one fixed step / unit mass (mass is 1).</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
            linearVelocity += mode == ForceMode.VelocityChange || mode == ForceMode.Impulse ? force : force * Time.fixedDeltaTime;

        internal bool IsLive => !m_Destroyed && m_GameObject != null && m_GameObject.m_ActiveInHierarchy;
    }

    public partial struct LayerMask
    {
        /// <summary>
        /// Layer names come only from the fixed table filled in below, not from the project's layer
        /// settings as in Unity.
        /// </summary>
        private static readonly string[] s_Names = new string[32];
        private int m_Mask;

        static LayerMask()
        {
            // Layer 2 is the engine's "Ignore Raycast"; the rest are the layers the plug-in names.
            string[] names =
            {
                "Default", "Default_small", "Ignore Raycast", "static_solid", "terrain", "piece", "piece_nonsolid", "blocker",
                "vehicle", "character", "character_net", "character_noenv", "character_ghost", "hitbox"
            };
            Array.Copy(names, s_Names, names.Length);
        }

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }
}
