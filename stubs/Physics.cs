/*
 * Stand-in for the engine's physics: box colliders, the character controller's capsule, and the
 * scene queries (ray, sphere and capsule casts, capsule overlap) over every enabled collider.
 * Each shape is a core (an axis-aligned box, or the vertical segment of a capsule) grown by a
 * radius, so one exact distance serves every query: casts search the first touch along the path,
 * and Move slides the capsule along what it meets by pushing it back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        /// <summary>The core box of the shape, in world space; the shape is it grown by Radius.</summary>
        internal abstract Bounds Core { get; }
        internal abstract float Radius { get; }
        public Bounds bounds { get { Bounds b = Core; float d = 2 * Radius; b.size += new Vector3(d, d, d); return b; } }
    }

    /// <summary>An axis-aligned box: the transform's position plus center, of the given size.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = new Vector3(1, 1, 1);
        internal override Bounds Core => new Bounds(transform.position + center, size);
        internal override float Radius => 0;
    }

    public sealed class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2, skinWidth = .08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        internal override Bounds Core => new Bounds(transform.TransformPoint(center), new Vector3(0, Mathf.Max(0, height - 2 * radius), 0));
        internal override float Radius => radius;

        /// <summary>
        /// Moves in steps of at most half the radius; after each step the capsule is pushed back
        /// out of every collider it entered, which slides it along their faces. A push with an
        /// upward normal is a hit Below, a downward one Above, any other Sides.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 before = transform.position; CollisionFlags flags = CollisionFlags.None;
            int steps = Math.Max(1, (int)Math.Ceiling(motion.magnitude / Mathf.Max(.01f, radius * .5f)));
            for (int i = 0; i < steps; i++)
            {
                transform.position += motion / steps;
                for (int pass = 0; pass < 4; pass++)
                {
                    bool pushed = false;
                    foreach (Collider other in Engine.Colliders.ToArray())
                    {
                        if (other == this) continue;
                        Bounds core = Core;
                        float gap = Physics.Gap(core.min, core.size.y, other, out Vector3 onSelf, out Vector3 onOther) - radius;
                        if (gap >= 0) continue;
                        Vector3 normal = (onSelf - onOther).normalized; if (normal == Vector3.zero) normal = Vector3.up;
                        transform.position += normal * (-gap + 1e-4f); pushed = true;
                        flags |= normal.y > .5f ? CollisionFlags.Below : normal.y < -.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                    }
                    if (!pushed) break;
                }
            }
            if (Time.deltaTime > 0) velocity = (transform.position - before) / Time.deltaTime;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Distance from a vertical segment (from bottom, of the given length) to the other
        /// collider's surface, with the nearest points of the segment and of that surface.
        /// </summary>
        internal static float Gap(Vector3 bottom, float length, Collider other, out Vector3 onSegment, out Vector3 onOther)
        {
            Bounds box = other.Core; Vector3 min = box.min, max = box.max;
            float top = bottom.y + length, ySeg, yBox;
            if (top < min.y) { ySeg = top; yBox = min.y; }
            else if (bottom.y > max.y) { ySeg = bottom.y; yBox = max.y; }
            else ySeg = yBox = (Mathf.Max(bottom.y, min.y) + Mathf.Min(top, max.y)) * .5f;
            onSegment = new Vector3(bottom.x, ySeg, bottom.z);
            onOther = new Vector3(Mathf.Clamp(bottom.x, min.x, max.x), yBox, Mathf.Clamp(bottom.z, min.z, max.z));
            Vector3 d = onSegment - onOther; float core = d.magnitude;
            onOther += d.normalized * other.Radius;
            return core - other.Radius;
        }

        /// <summary>
        /// Sweeps a vertical segment grown by radius. The distance along the path is convex, so its
        /// lowest point is found by ternary search and the first touch before it by bisection. A
        /// shape that starts inside hits at distance 0 with the normal against the direction and a
        /// zero point; a ray that starts inside does not hit.
        /// </summary>
        private static RaycastHit[] Sweep(Vector3 bottom, float length, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 dir = direction.normalized; var hits = new List<RaycastHit>();
            foreach (Collider c in Engine.Colliders.Where((c) => (layerMask & 1 << c.gameObject.layer) != 0).ToArray())
            {
                float At(float t) => Gap(bottom + dir * t, length, c, out _, out _) - radius;
                if (At(0) < 0) { if (radius > 0) hits.Add(new RaycastHit { collider = c, point = Vector3.zero, normal = -dir, distance = 0 }); continue; }
                float lo = 0, hi = Mathf.Max(0, maxDistance);
                for (int i = 0; i < 60; i++) { float a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3; if (At(a) <= At(b)) hi = b; else lo = a; }
                float deepest = (lo + hi) * .5f;
                if (At(deepest) > 0) continue;
                lo = 0; hi = deepest;
                for (int i = 0; i < 40; i++) { float m = (lo + hi) * .5f; if (At(m) > 0) lo = m; else hi = m; }
                Gap(bottom + dir * hi, length, c, out Vector3 onSegment, out Vector3 onOther);
                Vector3 normal = (onSegment - onOther).normalized;
                hits.Add(new RaycastHit { collider = c, point = onOther, normal = normal == Vector3.zero ? -dir : normal, distance = hi });
            }
            return hits.ToArray();
        }

        private static Vector3 Lower(Vector3 a, Vector3 b) => a.y <= b.y ? a : b;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => Sweep(origin, 0, 0, direction, maxDistance, layerMask);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => Sweep(origin, 0, radius, direction, maxDistance, layerMask);
        /// <summary>The capsule's two sphere centres are taken to lie one above the other.</summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => Sweep(Lower(point1, point2), Math.Abs(point1.y - point2.y), radius, direction, maxDistance, layerMask);
        /// <summary>Every collider the capsule enters; one that only touches it does not count.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction query) =>
            Engine.Colliders.Where((c) => (layerMask & 1 << c.gameObject.layer) != 0 && Gap(Lower(point0, point1), Math.Abs(point0.y - point1.y), c, out _, out _) < radius - 1e-5f).ToArray();
    }
}
