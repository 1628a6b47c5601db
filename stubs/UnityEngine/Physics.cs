// Stand-in for the engine's physics: colliders, rigid bodies, the queries and a simple step (no collision response).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        /// <summary>
        /// Unity returns the transform of the hit collider's attached rigidbody when there is one;
        /// this stub always returns the collider's own transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        // A sphere (Radius) or a box (Rot, Half) in world space.
        internal struct Shape { public bool IsSphere; public Vector3 Center, Half; public Quaternion Rot; public float Radius; }

        internal virtual Shape WorldShape()
        {
            Bounds b = bounds;
            return new Shape { Center = b.center, Half = b.extents, Rot = Quaternion.identity };
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Bounds of a local box (center, size) carried through the transform.
        internal Bounds LocalBoxBounds(Vector3 c, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }

        // The point of the collider nearest p (p itself when inside).
        public Vector3 ClosestPoint(Vector3 p)
        {
            Shape s = WorldShape();
            if (s.IsSphere)
            {
                Vector3 d = p - s.Center;
                return d.magnitude <= s.Radius ? p : s.Center + d.normalized * s.Radius;
            }
            return s.Center + s.Rot * Clamp(Quaternion.Inverse(s.Rot) * (p - s.Center), s.Half);
        }

        internal float DistanceTo(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        // Sweeps a sphere of radius r (0 for a ray) from o along the unit direction d. A shape the
        // sweep starts in is not hit, as in the engine.
        internal bool Cast(Vector3 o, Vector3 d, float max, float r, out RaycastHit hit)
        {
            hit = default;
            Shape s = WorldShape();
            if (s.IsSphere)
            {
                float R = s.Radius + r;
                Vector3 m = o - s.Center;
                float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - R * R;
                if (c <= 0f || b > 0f || b * b - c < 0f) return false;
                float t = -b - (float)Math.Sqrt(b * b - c);
                if (t > max) return false;
                Vector3 n = (o + d * t - s.Center).normalized;
                hit = new RaycastHit { collider = this, distance = t, normal = n, point = s.Center + n * s.Radius };
                return true;
            }
            Quaternion inv = Quaternion.Inverse(s.Rot);
            Vector3 lo = inv * (o - s.Center), ld = inv * d;
            if ((Clamp(lo, s.Half) - lo).magnitude <= r) return false;
            float t0 = 0f, t1 = max;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float h = s.Half[i] + r;
                if (Math.Abs(ld[i]) < 1e-12f) { if (Math.Abs(lo[i]) > h) return false; continue; }
                float ta = (-h - lo[i]) / ld[i], tb = (h - lo[i]) / ld[i];
                if (ta > tb) (ta, tb) = (tb, ta);
                if (ta > t0) { t0 = ta; axis = i; }
                if (tb < t1) t1 = tb;
                if (t0 > t1) return false;
            }
            Vector3 p = lo + ld * t0, q = Clamp(p, s.Half);
            if (r > 0f)
            {
                // The expanded box is entered first; march on to the rounded box the sphere touches.
                for (int k = 0; ; k++)
                {
                    float gap = (p - q).magnitude - r;
                    if (gap <= 1e-5f) break;
                    t0 += gap;
                    if (t0 > t1 || k == 64) return false;
                    p = lo + ld * t0;
                    q = Clamp(p, s.Half);
                }
            }
            Vector3 ln;
            if (r > 0f && (p - q).sqrMagnitude > 1e-12f) ln = (p - q).normalized;
            else { ln = Vector3.zero; if (axis >= 0) ln[axis] = ld[axis] > 0f ? -1f : 1f; }
            hit = new RaycastHit { collider = this, distance = t0, normal = s.Rot * ln, point = s.Center + s.Rot * (r > 0f ? q : p) };
            return true;
        }

        static Vector3 Clamp(Vector3 v, Vector3 h) =>
            new Vector3(Mathf.Clamp(v.x, -h.x, h.x), Mathf.Clamp(v.y, -h.y, h.y), Mathf.Clamp(v.z, -h.z, h.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Like the engine, a new box fits the object's mesh.
        internal override void OnAdded()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            if (m) { center = m.bounds.center; size = m.bounds.size; }
        }

        internal override Shape WorldShape()
        {
            Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            return new Shape { Center = transform.TransformPoint(center), Rot = transform.rotation, Half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) };
        }

        public override Bounds bounds => LocalBoxBounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Shape { IsSphere = true, Center = transform.TransformPoint(center), Radius = radius * scale };
        }

        public override Bounds bounds { get { Shape s = WorldShape(); return new Bounds(s.Center, Vector3.one * (2f * s.Radius)); } }
    }

    /// <summary>
    /// With no WorldShape override, casts and overlaps treat a capsule as the axis-aligned box of
    /// its world bounds, where Unity uses the rounded capsule itself.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (2f * radius);
                size[direction] = Math.Max(height, 2f * radius);
                return LocalBoxBounds(center, size);
            }
        }
    }

    /// <summary>
    /// Queries treat this collider as the axis-aligned box around the mesh bounds, not the mesh's
    /// triangles as in Unity, and convex changes nothing.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override void OnAdded() { sharedMesh = GetComponent<MeshFilter>()?.sharedMesh; }

        public override Bounds bounds => sharedMesh ? LocalBoxBounds(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    /// <summary>
    /// connectedBody is only stored; Simulate never reads joints, so unlike in Unity they hold no
    /// bodies together.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class ConfigurableJoint : Joint { }

    public class Rigidbody : Component
    {
        [field: NonSerialized] public Vector3 velocity { get; set; }
        [field: NonSerialized] public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        // Forces wait for the next physics step: per-second rates (times the step) and changes.
        [NonSerialized] internal Vector3 _accel, _dv, _angAccel, _dAng;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Unity derives this from the attached colliders or a set centerOfMass; in this stub it is
        /// always the transform position.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => Add(ref _accel, ref _dv, force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => Add(ref _angAccel, ref _dAng, torque, mode);

        void Add(ref Vector3 rate, ref Vector3 change, Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: rate += f / mass; break;
                case ForceMode.Acceleration: rate += f; break;
                case ForceMode.Impulse: change += f / mass; break;
                default: change += f; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        // Pushes away from the explosion (moved down by upwardsModifier for the direction), falling
        // off linearly with distance to nothing at the radius.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 c = worldCenterOfMass;
            float dist = Vector3.Distance(c, explosionPosition);
            if (explosionRadius > 0f && dist >= explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = (c - (explosionPosition - Vector3.up * upwardsModifier)).normalized;
            if (dir == Vector3.zero) dir = Vector3.up;
            AddForce(dir * (explosionForce * scale), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();

        internal static void ResetState()
        {
            _ignored.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (!a || !b) throw new ArgumentNullException(!a ? nameof(a) : nameof(b));
            if (ignore) _ignored.Add(Pair(a, b)); else _ignored.Remove(Pair(a, b));
        }

        // Stand-in only: reads back what IgnoreCollision recorded.
        public static bool GetIgnoreCollision(Collider a, Collider b) => a && b && _ignored.Contains(Pair(a, b));

        /// <summary>
        /// Empty in this stub: the queries here read transforms afresh on every call, so there is
        /// nothing to sync.
        /// </summary>
        public static void SyncTransforms() { }

        // Enabled colliders on live active objects that the mask and trigger rule let through.
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;   // the engine's default hits triggers
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || !go.activeInHierarchy || ((1 << go.layer) & layerMask) == 0) continue;
                foreach (Component c in go._components.ToArray())
                    if (c is Collider col && col && col.enabled && (triggers || !col.isTrigger)) yield return col;
            }
        }

        static bool Sweep(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            bool any = false;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Vector3 d = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
                if (c.Cast(origin, d, maxDistance, radius, out RaycastHit h) && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // Colliders touching the sphere, nearest first.
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<(float dist, int order, Collider col)>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                float d = c.DistanceTo(position);
                if (d <= radius) found.Add((d, found.Count, c));
            }
            found.Sort((a, b) => a.dist != b.dist ? a.dist.CompareTo(b.dist) : a.order.CompareTo(b.order));
            return found.ConvertAll(f => f.col).ToArray();
        }

        // The engine's physics step: gravity and the pending forces change the velocities of bodies
        // that are not kinematic, which then move by them. New world poses are worked out for every
        // body first and assigned parents first, so a body under another body ends at its own pose.
        public static void Simulate(float step)
        {
            // Unlike Unity's step there is no drag, angular drag, contact, joint or sleeping here;
            // mass only scales what is added with Force or Impulse.
            var moves = new List<(int depth, int order, Rigidbody rb, Vector3 pos, Quaternion rot)>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component c in go._components.ToArray())
                {
                    if (!(c is Rigidbody rb) || !rb) continue;
                    if (!rb.isKinematic)
                    {
                        rb.velocity += rb._accel * step + rb._dv + (rb.useGravity ? gravity * step : Vector3.zero);
                        rb.angularVelocity += rb._angAccel * step + rb._dAng;
                    }
                    rb._accel = rb._dv = rb._angAccel = rb._dAng = Vector3.zero;
                    if (rb.isKinematic) continue;
                    Transform t = rb.transform;
                    Vector3 w = rb.angularVelocity;
                    Quaternion rot = t.rotation;
                    if (w.sqrMagnitude > 0f) rot = Quaternion.AngleAxis(w.magnitude * step * Mathf.Rad2Deg, w) * rot;
                    int depth = 0;
                    for (Transform p = t.parent; p != null; p = p.parent) depth++;
                    moves.Add((depth, moves.Count, rb, t.position + rb.velocity * step, rot));
                }
            }
            moves.Sort((a, b) => a.depth != b.depth ? a.depth.CompareTo(b.depth) : a.order.CompareTo(b.order));
            foreach (var m in moves) m.rb.transform.SetPositionAndRotation(m.pos, m.rot);
        }
    }
}
