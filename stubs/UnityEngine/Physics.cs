// Stand-in for the Unity engine's physics (UnityEngine), written for this project: plain and
// deterministic, in fixed 0.02 s steps. Spheres move; boxes stand still (the ground, the pocket).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) velocity += force / mass;
            else if (mode == ForceMode.VelocityChange) velocity += force;
            else velocity += force * Time.fixedDeltaTime / (mode == ForceMode.Force ? mass : 1f);
        }
        /// <summary>
        /// Only the full FreezeAll set counts: any partial mix of constraint bits leaves the body
        /// moving freely here, while Unity freezes each named axis on its own.
        /// </summary>
        internal bool Frozen => (constraints & RigidbodyConstraints.FreezeAll) == RigidbodyConstraints.FreezeAll;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        internal Rigidbody Body => gameObject.GetComponent<Rigidbody>();
        internal Vector3 WorldCenter => transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, center);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal Vector3 Half { get { var s = Vector3.Scale(size, transform.lossyScale) / 2f; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
    }

    public class Collision
    {
        public GameObject gameObject { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        /// <summary>How fast a marble rolling on the ground slows down, in m/s².</summary>
        const float RollingFriction = 3f, Restitution = 0.8f, BounceSpeed = 0.5f, Skin = 0.002f;

        static float simulated;
        static HashSet<(Collider, Collider)> touching = new(), triggering = new();

        internal static void Simulate()
        {
            while (simulated + Time.fixedDeltaTime <= Time.time)
            {
                simulated += Time.fixedDeltaTime;
                Step(Time.fixedDeltaTime);
            }
        }

        static void Step(float dt)
        {
            var colliders = Engine.Objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.GetComponents<Collider>()).Where(c => c.enabled).ToArray();
            var bodies = Engine.Objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Rigidbody>()).Where(b => b).ToArray();

            foreach (var b in bodies)
            {
                if (b.Frozen) { b.velocity = Vector3.zero; continue; }
                if (b.useGravity) b.velocity += gravity * dt;
                b.transform.position += b.velocity * dt;
            }

            var now = new HashSet<(Collider, Collider)>();
            var spheres = colliders.OfType<SphereCollider>().Where(s => !s.isTrigger && s.Body && !s.Body.Frozen).ToArray();
            foreach (var s in spheres)
                foreach (var other in colliders)
                {
                    if (other == s || other.isTrigger || other.gameObject == s.gameObject) continue;
                    if (other is SphereCollider os && spheres.Contains(os) && now.Contains((os, s))) continue;
                    if (Resolve(s, other, dt)) now.Add((s, other));
                }

            foreach (var pair in now.Except(touching)) Message(pair, "OnCollisionEnter");
            foreach (var pair in now) Message(pair, "OnCollisionStay");
            foreach (var pair in touching.Except(now)) Message(pair, "OnCollisionExit");
            touching = now;

            var overlaps = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Length; i++)
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    var (a, c) = (colliders[i], colliders[j]);
                    if (!(a.isTrigger || c.isTrigger) || !(a.Body || c.Body) || a.gameObject == c.gameObject || !Overlap(a, c)) continue;
                    overlaps.Add((a, c));
                    // Only OnTriggerEnter is sent: a pair that keeps overlapping gets no
                    // OnTriggerStay, and a pair that parts gets no OnTriggerExit, unlike Unity,
                    // which sends both.
                    if (triggering.Contains((a, c))) continue;
                    Engine.Send(a.gameObject, "OnTriggerEnter", c);
                    Engine.Send(c.gameObject, "OnTriggerEnter", a);
                }
            triggering = overlaps;
        }

        static void Message((Collider a, Collider b) pair, string name)
        {
            if (pair.a.destroyed || pair.b.destroyed) return;
            Engine.Send(pair.a.gameObject, name, new Collision { gameObject = pair.b.gameObject, collider = pair.b });
            Engine.Send(pair.b.gameObject, name, new Collision { gameObject = pair.a.gameObject, collider = pair.a });
        }

        /// <summary>Pushes a moving sphere out of another collider, takes away its speed into it and, on
        /// ground below it, rolls it to a stop. True when they touch.</summary>
        static bool Resolve(SphereCollider s, Collider other, float dt)
        {
            var body = s.Body;
            var c = s.WorldCenter;
            float r = s.WorldRadius;
            if (other is BoxCollider box)
            {
                var h = box.Half; var bc = box.WorldCenter;
                var closest = new Vector3(Math.Clamp(c.x, bc.x - h.x, bc.x + h.x), Math.Clamp(c.y, bc.y - h.y, bc.y + h.y), Math.Clamp(c.z, bc.z - h.z, bc.z + h.z));
                var d = c - closest;
                float dist = d.magnitude;
                if (dist > r + Skin) return false;
                var n = dist > 1e-6f ? d / dist : Vector3.up;
                float depth = dist > 1e-6f ? r - dist : r + (bc.y + h.y - c.y);
                if (depth > 0) body.transform.position += n * depth;
                float vn = Vector3.Dot(body.velocity, n);
                if (vn < 0) body.velocity -= n * vn;
                if (n.y > 0.5f)
                {
                    var vt = body.velocity - n * Vector3.Dot(body.velocity, n);
                    float speed = vt.magnitude, slower = Math.Max(0f, speed - RollingFriction * dt);
                    body.velocity = body.velocity - vt + (speed > 0 ? vt * (slower / speed) : Vector3.zero);
                }
                return true;
            }
            if (other is SphereCollider o)
            {
                var oc = o.WorldCenter;
                var d = c - oc;
                float dist = d.magnitude, reach = r + o.WorldRadius;
                if (dist > reach + Skin) return false;
                var n = dist > 1e-6f ? d / dist : Vector3.up;
                var ob = o.Body;
                float ia = 1f / body.mass, ib = ob && !ob.Frozen ? 1f / ob.mass : 0f;
                float depth = reach - dist;
                if (depth > 0)
                {
                    body.transform.position += n * (depth * ia / (ia + ib));
                    if (ib > 0) ob.transform.position -= n * (depth * ib / (ia + ib));
                }
                var ov = ib > 0 ? ob.velocity : Vector3.zero;
                float vrel = Vector3.Dot(body.velocity - ov, n);
                if (vrel < 0)
                {
                    float e = -vrel > BounceSpeed ? Restitution : 0f;
                    float j = -(1 + e) * vrel / (ia + ib);
                    body.velocity += n * (j * ia);
                    if (ib > 0) ob.velocity -= n * (j * ib);
                }
                return true;
            }
            return false;
        }

        static bool Overlap(Collider a, Collider b)
        {
            if (a is SphereCollider sa && b is SphereCollider sb) return (sa.WorldCenter - sb.WorldCenter).magnitude <= sa.WorldRadius + sb.WorldRadius;
            if (a is BoxCollider ba && b is BoxCollider bb)
            {
                var (ca, ha, cb, hb) = (ba.WorldCenter, ba.Half, bb.WorldCenter, bb.Half);
                return Math.Abs(ca.x - cb.x) <= ha.x + hb.x && Math.Abs(ca.y - cb.y) <= ha.y + hb.y && Math.Abs(ca.z - cb.z) <= ha.z + hb.z;
            }
            var s = (a as SphereCollider) ?? (SphereCollider)b;
            var box = (a as BoxCollider) ?? (BoxCollider)b;
            if (s is null || box is null) return false;
            var c = s.WorldCenter; var h = box.Half; var bc = box.WorldCenter;
            var closest = new Vector3(Math.Clamp(c.x, bc.x - h.x, bc.x + h.x), Math.Clamp(c.y, bc.y - h.y, bc.y + h.y), Math.Clamp(c.z, bc.z - h.z, bc.z + h.z));
            return (c - closest).magnitude <= s.WorldRadius;
        }

        // ---------------------------------------------------------------- queries

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) =>
            Cast(ray, maxDistance, layerMask, true, out hit);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask) =>
            Cast(new Ray(start, end - start), (end - start).magnitude, layerMask, true, out hit);

        internal static bool Cast(Ray ray, float maxDistance, int layerMask, bool triggers, out RaycastHit hit)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;
            foreach (var go in Engine.Objects)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var col in go.GetComponents<Collider>())
                {
                    if (!col.enabled || (col.isTrigger && !triggers)) continue;
                    float? t = col is SphereCollider s ? RaySphere(ray, s.WorldCenter, s.WorldRadius)
                             : col is BoxCollider b ? RayBox(ray, b.WorldCenter, b.Half) : null;
                    if (t is float d && d <= best)
                    {
                        best = d; found = true;
                        hit = new RaycastHit { point = ray.GetPoint(d), distance = d, hitCollider = col };
                    }
                }
            }
            return found;
        }

        static float? RaySphere(Ray ray, Vector3 center, float radius)
        {
            var oc = ray.origin - center;
            float b = Vector3.Dot(oc, ray.direction), c = Vector3.Dot(oc, oc) - radius * radius;
            float disc = b * b - c;
            if (disc < 0) return null;
            float t = -b - MathF.Sqrt(disc);
            // When the origin lies inside the sphere, the far crossing is taken, so the ray hits
            // the sphere from within; Unity's ray casts skip colliders that contain the origin.
            if (t < 0) t = -b + MathF.Sqrt(disc);
            return t < 0 ? null : t;
        }

        static float? RayBox(Ray ray, Vector3 c, Vector3 h)
        {
            float tmin = 0, tmax = float.MaxValue;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { c.x - h.x, c.y - h.y, c.z - h.z }, hi = { c.x + h.x, c.y + h.y, c.z + h.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return null; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
                if (tmin > tmax) return null;
            }
            // With the origin inside the box, tmin stays 0, so the box is hit at distance 0, where
            // Unity ignores a collider the ray starts in.
            return tmin;
        }
    }
}
