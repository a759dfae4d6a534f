// Stand-in for Unity's physics: rigid bodies over a flat ground plane, sphere colliders, materials, layers and sphere queries.
using System.Collections.Generic;

namespace UnityEngine
{
    // Discrete is the mode a body starts with.
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Only Average and Maximum exist in this stub, unlike Unity, which also offers Minimum and
    /// Multiply; anything other than Maximum is averaged.
    /// </summary>
    public enum PhysicsMaterialCombine { Average, Maximum }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["character"] = 9, ["piece"] = 10, ["item"] = 12,
        };

        public static int NameToLayer(string name) => Layers.TryGetValue(name, out int layer) ? layer : -1;

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names)
                if (Layers.TryGetValue(name, out int layer)) mask |= 1 << layer;
            return mask;
        }
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) => this.name = name;

        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine bounceCombine { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public static class Physics
    {
        /// <summary>
        /// Gravity is fixed at -20 on y and has no setter in this stub, unlike Unity, where it
        /// defaults to about -9.81 and can be set.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0f, -20f, 0f);
        public static float groundHeight { get; }

        public static int OverlapSphereNonAlloc(Vector3 center, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Component c in Scene.Components)
            {
                if (count == results.Length) break;
                if (!(c is Collider col) || !col.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // Only spheres have a shape here; any other collider counts as a point.
                var sphere = col as SphereCollider;
                if (Vector3.Distance(col.transform.position, center) <= radius + (sphere is null ? 0f : sphere.radius)) results[count++] = col;
            }
            return count;
        }

        internal static void Step(float dt)
        {
            foreach (Component c in Scene.Components.ToArray())
                if (c is Rigidbody body && body.gameObject.activeInHierarchy) body.Simulate(dt);
        }

        internal static float Combine(float a, float b, PhysicsMaterialCombine how) =>
            how == PhysicsMaterialCombine.Maximum ? Mathf.Max(a, b) : (a + b) * 0.5f;
    }

    public class Rigidbody : Component
    {
        // The ground plane's own material.
        private const float GroundBounce = 0f, GroundFriction = 0.6f;
        private Vector3 _velocity;
        private bool _sleeping;

        public Vector3 linearVelocity
        {
            get => _velocity;
            set
            {
                _velocity = value;
                _sleeping = false;
            }
        }

        /// <summary>
        /// Angular velocity and mass are only stored: this stub never rotates a body or lets mass
        /// change its motion, unlike Unity.
        /// </summary>
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public void WakeUp() => _sleeping = false;

        public void Sleep()
        {
            _sleeping = true;
            _velocity = Vector3.zero;
        }

        /// <summary>
        /// This stub collides a body only with the flat ground plane and never with other
        /// colliders, unlike Unity.
        /// </summary>
        internal void Simulate(float dt)
        {
            if (isKinematic || _sleeping) return;
            float radius = 0f;
            PhysicsMaterial material = null;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || c.attachedRigidbody != this) continue;
                if (c is SphereCollider s) radius = Mathf.Max(radius, s.radius);
                if (material is null) material = c.sharedMaterial;
            }
            float ground = Physics.groundHeight;
            // Deeper than this it fell through, as in a game engine, and nothing holds it up.
            bool above = position.y - radius > ground - 0.25f;
            Vector3 v = _velocity + Physics.gravity * dt;
            v *= 1f / (1f + linearDamping * dt);
            Vector3 p = position + v * dt;
            if (above && p.y - radius <= ground)
            {
                p.y = ground + radius;
                PhysicsMaterialCombine bounceHow = material is null ? PhysicsMaterialCombine.Average : material.bounceCombine;
                PhysicsMaterialCombine frictionHow = material is null ? PhysicsMaterialCombine.Average : material.frictionCombine;
                float bounce = Physics.Combine(material is null ? 0f : material.bounciness, GroundBounce, bounceHow);
                float friction = Physics.Combine(material is null ? 0.6f : material.dynamicFriction, GroundFriction, frictionHow);
                if (v.y < -1f) v.y = -v.y * bounce;
                else if (v.y < 0f) v.y = 0f;
                // Rolling: the horizontal speed loses a share of the friction each step.
                var flat = new Vector3(v.x, 0f, v.z);
                float speed = flat.magnitude, loss = friction * Physics.gravity.magnitude * dt * 0.5f;
                flat = speed > loss ? flat * ((speed - loss) / speed) : Vector3.zero;
                v = new Vector3(flat.x, v.y, flat.z);
                if (v.magnitude < 0.05f)
                {
                    position = p;
                    Sleep();
                    return;
                }
            }
            position = p;
            _velocity = v;
        }
    }
}
