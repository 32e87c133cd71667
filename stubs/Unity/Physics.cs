// Engine stand-in: physics, plain. Queries (rays, sphere casts, overlaps) test enabled colliders' world bounds
// with layer masks and trigger rules; Rigidbody integrates gravity, damping and velocity each fixed step;
// CharacterController.Move moves its transform and stops at solid colliders' bounds; trigger messages are sent while
// bounds overlap; a moving non-kinematic rigidbody's solid colliders stop at other objects' solid colliders, with
// collision messages. No other collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider?.transform;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float separation { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
    }

    /// <summary>What a collision message carries: the collider hit and the contacts, in world space.</summary>
    public class Collision
    {
        public ContactPoint[] contacts { get; set; } = Array.Empty<ContactPoint>();
        public int contactCount => contacts.Length;
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        static Collider() => Engine.OnReset += () => all.Clear();
        public Collider() { all.Add(this); Physics.Init(); }

        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal bool Live => !destroyed && enabled && go != null && go.activeInHierarchy;
        /// <summary>The collider's shape in local space, as a box.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint(lb.center), Vector3.zero);
                var e = lb.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        /// <summary>
        /// Measures to the world box rather than to the collider's real shape. For a sphere or
        /// capsule the point can lie off the surface, unlike Unity, which returns the closest point
        /// on the actual collider.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2;
        public int direction = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                var size = Vector3.one * radius * 2;
                size[direction] = Mathf.Max(height, radius * 2);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2, skinWidth = 0.08f, minMoveDistance = 0.001f;
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2, Mathf.Max(height, radius * 2), radius * 2));

        /// <summary>Moves the transform by the motion, vertical first, each axis stopping at the bounds of a solid collider
        /// in the way (one it is already inside does not stop it); grounded when a solid collider lies just below.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            // Moves as an axis-aligned box, one axis at a time, with no step offset, no slope
            // limit and no sliding along a slanted surface. Unity's character controller instead
            // sweeps a capsule.
            if (motion.magnitude >= minMoveDistance)
            {
                var solids = Collider.all.Where(c => c != this && c.Live && !c.isTrigger && Physics.Collides(this, c)).Select(c => c.bounds).Where(o => !Overlaps(bounds, o, -1)).ToArray();
                foreach (int axis in new[] { 1, 0, 2 })
                {
                    var b = bounds;
                    float d = motion[axis];
                    foreach (var o in solids.Where(o => Overlaps(b, o, axis)))
                        d = d > 0 && o.min[axis] >= b.max[axis] - 1e-4f ? Mathf.Min(d, o.min[axis] - b.max[axis])
                          : d < 0 && o.max[axis] <= b.min[axis] + 1e-4f ? Mathf.Max(d, o.max[axis] - b.min[axis]) : d;
                    if (d != motion[axis]) flags |= axis != 1 ? CollisionFlags.Sides : motion.y < 0 ? CollisionFlags.Below : CollisionFlags.Above;
                    var p = transform.position;
                    p[axis] += d;
                    transform.position = p;
                }
            }
            // This is the requested motion over the frame time, so a character held still by a
            // wall still reports speed. In Unity, velocity is the movement actually made.
            velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero;
            var bb = bounds;
            var down = new Ray(new Vector3(bb.center.x, bb.min.y + skinWidth, bb.center.z), Vector3.down);
            // The ground probe sets Below even on a move with no downward part. Unity sets Below
            // only when the move itself touched something below.
            bool below = Physics.Query(down, 0, skinWidth * 2 + Mathf.Max(0, -motion.y), Physics.AllLayers, QueryTriggerInteraction.Ignore, false)
                .Any(h => h.collider != this);
            return collisionFlags = flags | (below ? CollisionFlags.Below : CollisionFlags.None);
        }

        /// <summary>Whether two boxes overlap (more than touching) on every axis but skipAxis.</summary>
        internal static bool Overlaps(Bounds a, Bounds b, int skipAxis)
        {
            for (int i = 0; i < 3; i++)
                if (i != skipAxis && !(a.min[i] < b.max[i] - 1e-4f && a.max[i] > b.min[i] + 1e-4f)) return false;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        static Rigidbody() => Engine.OnReset += () => all.Clear();
        public Rigidbody() { all.Add(this); Physics.Init(); }

        public float linearDamping, angularDamping = 0.05f, maxAngularVelocity = 50;
        public bool useGravity = true, isKinematic, freezeRotation;
        public Vector3 linearVelocity, angularVelocity;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public RigidbodyConstraints constraints;
        Vector3 force, torque;
        Vector3? movePosition;
        Quaternion? moveRotation;

        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MoveRotation(Quaternion r) => moveRotation = r;

        internal void Step(float dt)
        {
            if (!isKinematic)
            {
                if (useGravity) force += Physics.gravity;
                linearVelocity = (linearVelocity + force * dt) * Mathf.Max(0, 1 - linearDamping * dt);
                angularVelocity = (angularVelocity + torque * dt) * Mathf.Max(0, 1 - angularDamping * dt);
                if (freezeRotation) angularVelocity = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    if (((int)constraints & 2 << i) != 0) linearVelocity[i] = 0;
                    if (((int)constraints & 16 << i) != 0) angularVelocity[i] = 0;
                }
                angularVelocity = Vector3.ClampMagnitude(angularVelocity, maxAngularVelocity);
                transform.position += linearVelocity * dt;
                float w = angularVelocity.magnitude;
                if (w > 0) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * transform.rotation;
            }
            force = torque = Vector3.zero;
            if (movePosition is Vector3 p) transform.position = p;
            if (moveRotation is Quaternion r) transform.rotation = r;
            movePosition = null; moveRotation = null;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>(), contacts = new HashSet<(Collider, Collider)>();

        /// <summary>The project's layer collision matrix: pairs of layers whose colliders pass through each other.</summary>
        static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();
        public static void IgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Add((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
        internal static bool Collides(Collider a, Collider b)
            => !ignoredLayers.Contains((Math.Min(a.gameObject.layer, b.gameObject.layer), Math.Max(a.gameObject.layer, b.gameObject.layer)));

        internal static void Init() { }
        static Physics()
        {
            Engine.OnFixedStep += Step;
            Engine.OnReset += () => { touching.Clear(); contacts.Clear(); ignoredLayers.Clear(); gravity = new Vector3(0, -9.81f, 0); queriesHitTriggers = true; };
        }

        static Collider[] Live() { Collider.all.RemoveAll(c => c.destroyed); return Collider.all.Where(c => c.Live).ToArray(); }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
            => (mask & 1 << c.gameObject.layer) != 0
               && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        /// <summary>A ray (radius 0) or sphere sweep against the collider's bounds grown by the radius. A start inside
        /// is no hit for a ray or a single sphere cast; the All/NonAlloc sphere casts report it at distance 0.</summary>
        internal static bool Hit(Collider c, Ray ray, float radius, float maxDistance, bool reportOverlap, out RaycastHit hit)
        {
            // Every collider is tested as its world axis-aligned box, so a hit normal always
            // points along one axis, and a ray can hit a sphere's or mesh's empty corners. Unity
            // tests the collider's true shape.
            hit = default;
            var b = c.bounds;
            if (b.SqrDistance(ray.origin) <= radius * radius)
            {
                if (!reportOverlap || radius <= 0) return false;
                hit = new RaycastHit { collider = c, distance = 0, point = Vector3.zero, normal = -ray.direction };
                return true;
            }
            b.Expand(radius * 2);
            float tMin = 0, tMax = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (Mathf.Abs(d) < 1e-8f) { if (o < b.min[i] || o > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o) / d, t2 = (b.max[i] - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false;
            var normal = Vector3.zero;
            normal[axis] = -Mathf.Sign(ray.direction[axis]);
            var center = ray.GetPoint(tMin);
            hit = new RaycastHit { collider = c, distance = tMin, normal = normal, point = center - normal * radius };
            return true;
        }

        internal static IEnumerable<RaycastHit> Query(Ray ray, float radius, float maxDistance, int mask, QueryTriggerInteraction q, bool reportOverlap)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Live())
                if (Passes(c, mask, q) && Hit(c, ray, radius, maxDistance, reportOverlap, out var h)) hits.Add(h);
            return hits.OrderBy(h => h.distance);
        }

        static bool First(Ray ray, float radius, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            hit = Query(ray, radius, maxDistance, mask, q, false).FirstOrDefault();
            return hit.collider != null;
        }

        static int Fill<T>(IEnumerable<T> items, T[] results)
        {
            int n = 0;
            foreach (var item in items) { if (n >= results.Length) break; results[n++] = item; }
            return n;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(ray, 0, out hitInfo, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Query(ray, 0, maxDistance, layerMask, q, false), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, q);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(ray, radius, out hitInfo, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Query(ray, radius, maxDistance, layerMask, q, true), results);

        static IEnumerable<Collider> Overlap(Func<Bounds, bool> test, int mask, QueryTriggerInteraction q)
            => Live().Where(c => Passes(c, mask, q) && test(c.bounds));
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => b.SqrDistance(position) <= radius * radius, layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);

        /// <summary>After each FixedUpdate pass: bodies move and collide, then trigger messages for the pairs whose bounds overlap.</summary>
        static void Step()
        {
            Rigidbody.all.RemoveAll(r => r.destroyed);
            var hit = new HashSet<(Collider, Collider)>();
            foreach (var rb in Rigidbody.all.ToArray())
            {
                if (rb.destroyed || !rb.gameObject.activeInHierarchy) continue;
                var own = rb.isKinematic ? Array.Empty<Collider>() : Live().Where(c => !c.isTrigger && c.attachedRigidbody == rb).ToArray();
                var before = own.Select(c => c.bounds).ToArray();
                rb.Step(Time.fixedDeltaTime);
                if (own.Length > 0) Collide(rb, own, before, hit);
            }
            contacts.Clear();
            contacts.UnionWith(hit);

            var live = Live();
            var now = new HashSet<(Collider, Collider)>();
            if (live.Any(c => c.isTrigger))
            {
                var info = live.ToDictionary(c => c, c => (bounds: c.bounds, body: c.attachedRigidbody, moves: c is CharacterController || c.attachedRigidbody != null));
                foreach (var t in live.Where(c => c.isTrigger))
                {
                    var ti = info[t];
                    foreach (var o in live)
                    {
                        var oi = info[o];
                        if (o == t || o.isTrigger && o.GetInstanceID() < t.GetInstanceID() || !(ti.moves || oi.moves)) continue;
                        if (ti.body != null && ti.body == oi.body || !ti.bounds.Intersects(oi.bounds)) continue;
                        now.Add((t, o));
                    }
                }
            }
            foreach (var pair in now) Notify(pair, touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in touching)
                if (!now.Contains(pair) && pair.Item1.Live && pair.Item2.Live) Notify(pair, "OnTriggerExit");
            touching.Clear();
            touching.UnionWith(now);
        }

        /// <summary>Stops a body's solid colliders at the solid colliders of other objects that its move took them into (one a
        /// collider was already inside does not stop it, nor does a character controller, which its own Move stops): the
        /// body is pushed out along the axis of least overlap and its velocity along that axis goes to 0; its object gets
        /// OnCollisionEnter, or OnCollisionStay while the pair stays in contact, with one contact at the overlap's centre.</summary>
        static void Collide(Rigidbody rb, Collider[] own, Bounds[] before, HashSet<(Collider, Collider)> hit)
        {
            var others = Live().Where(o => !o.isTrigger && o.attachedRigidbody != rb && !(o is CharacterController)).ToArray();
            for (int i = 0; i < own.Length; i++)
                foreach (var o in others)
                {
                    Bounds b = own[i].bounds, ob = o.bounds;
                    if (!Collides(own[i], o) || CharacterController.Overlaps(before[i], ob, -1) || !CharacterController.Overlaps(b, ob, -1)) continue;
                    int axis = 0;
                    float depth = float.MaxValue, sign = 0;
                    for (int a = 0; a < 3; a++)
                    {
                        if (ob.max[a] - b.min[a] < depth) (axis, depth, sign) = (a, ob.max[a] - b.min[a], 1);
                        if (b.max[a] - ob.min[a] < depth) (axis, depth, sign) = (a, b.max[a] - ob.min[a], -1);
                    }
                    var normal = Vector3.zero;
                    normal[axis] = sign;
                    var contact = new ContactPoint { point = (Vector3.Max(b.min, ob.min) + Vector3.Min(b.max, ob.max)) / 2, normal = normal, separation = -depth, thisCollider = own[i], otherCollider = o };
                    rb.transform.position += normal * depth;
                    rb.linearVelocity[axis] = 0;
                    var collision = new Collision { collider = o, contacts = new[] { contact } };
                    var message = contacts.Contains((own[i], o)) ? "OnCollisionStay" : "OnCollisionEnter";
                    hit.Add((own[i], o));
                    // Only the moving body's own object gets this message; the other collider's
                    // object gets none, and OnCollisionExit is never sent. Unity messages both
                    // objects and sends exit when contact ends.
                    foreach (var mb in rb.GetComponents<MonoBehaviour>()) Engine.Send(mb, message, collision);
                }
        }

        static void Notify((Collider trigger, Collider other) pair, string message)
        {
            void SendTo(GameObject go, Collider arg)
            {
                if (go == null || go.destroyed) return;
                foreach (var mb in go.GetComponents<MonoBehaviour>()) Engine.Send(mb, message, arg);
            }
            var (t, o) = pair;
            if (!t.Live || !o.Live) return;
            SendTo(t.gameObject, o);
            var trb = t.attachedRigidbody;
            if (trb != null && trb.gameObject != t.gameObject) SendTo(trb.gameObject, o);
            var orb = o.attachedRigidbody;
            SendTo(orb != null ? orb.gameObject : o.gameObject, t);
        }
    }
}
