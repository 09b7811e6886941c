// Stand-in for Unity's 2D physics (engine not rebuilt): colliders and bodies keep their settings, and
// Physics2D answers ray queries against the colliders' shapes. There is no simulation step: bodies only move
// when the game moves them (MovePosition, transform), and no collision or trigger messages are sent.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode2D { Force = 0, Impulse = 1 }

    public sealed class PhysicsMaterial2D : Object
    {
        [SerializeField] private float m_bounciness;
        [SerializeField] private float m_friction = 0.4f;

        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }

        public float bounciness { get => m_bounciness; set => m_bounciness = value; }
        public float friction { get => m_friction; set => m_friction = value; }
    }

    public class Collider2D : Behaviour
    {
        [SerializeField] private bool m_isTrigger;
        [SerializeField] private PhysicsMaterial2D m_sharedMaterial;
        internal readonly HashSet<Collider2D> ignored = new HashSet<Collider2D>();

        public bool isTrigger { get => m_isTrigger; set => m_isTrigger = value; }
        public PhysicsMaterial2D sharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }

        internal Vector2 WorldCenter => transform.position;

        /// <summary>Whether a world point lies in the shape (rotation ignored for boxes).</summary>
        internal virtual bool Contains(Vector2 point) => false;
    }

    public sealed class BoxCollider2D : Collider2D
    {
        [SerializeField] private Vector2 m_size = Vector2.one;

        public Vector2 size { get => m_size; set => m_size = value; }

        internal override bool Contains(Vector2 point)
        {
            var scale = transform.lossyScale;
            Vector2 half = new Vector2(Mathf.Abs(m_size.x * scale.x), Mathf.Abs(m_size.y * scale.y)) * 0.5f;
            Vector2 d = point - WorldCenter;
            return Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y;
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        [SerializeField] private float m_radius = 0.5f;

        internal override bool Contains(Vector2 point)
        {
            var scale = transform.lossyScale;
            float r = m_radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            return (point - WorldCenter).sqrMagnitude <= r * r;
        }
    }

    public sealed class Rigidbody2D : Component
    {
        [SerializeField] private float m_mass = 1f;
        [SerializeField] private float m_drag;
        [SerializeField] private float m_gravityScale = 1f;
        [SerializeField] private bool m_isKinematic;
        [SerializeField] private bool m_simulated = true;
        private Vector2 velocityValue;

        public Vector2 velocity { get => velocityValue; set => velocityValue = value; }
        public float angularVelocity { get; set; }
        public float mass { get => m_mass; set => m_mass = value; }
        public float drag { get => m_drag; set => m_drag = value; }
        public float gravityScale { get => m_gravityScale; set => m_gravityScale = value; }
        public bool isKinematic { get => m_isKinematic; set => m_isKinematic = value; }
        public bool simulated { get => m_simulated; set => m_simulated = value; }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (m_isKinematic) return;
            float m = m_mass > 0f ? m_mass : 1f;
            // Velocity changes at once in this stub, while Unity applies the force in the next
            // physics step, so there velocity reads unchanged until then.
            velocityValue += mode == ForceMode2D.Impulse ? force / m : force / m * Time.fixedDeltaTime;
        }

        /// <summary>Moves the body there at once (no physics step to defer it to).</summary>
        public void MovePosition(Vector2 position)
        {
            transform.position = new Vector3(position.x, position.y, transform.position.z);
        }
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) { collider1.ignored.Add(collider2); collider2.ignored.Add(collider1); }
            else { collider1.ignored.Remove(collider2); collider2.ignored.Remove(collider1); }
        }

        /// <summary>Finds the first enabled collider the ray meets, walking the ray in small steps
        /// (a zero direction tests the origin point only).</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity)
        {
            var colliders = Object.FindObjectsOfType<Collider2D>();
            Vector2 dir = direction.sqrMagnitude > 0f ? direction.normalized : Vector2.zero;
            float reach = dir == Vector2.zero ? 0f : Mathf.Min(distance, 1000f);
            // Hits are found only at 0.01 steps and reach stops at 1000 units, so point and
            // distance are approximate, while Unity's ray test is exact and unbounded.
            const float step = 0.01f;
            for (float d = 0f; d <= reach; d += step)
            {
                Vector2 p = origin + dir * d;
                foreach (var c in colliders)
                    if (c.enabled && c.Contains(p)) return new RaycastHit2D { collider = c, point = p, distance = d };
            }
            return default;
        }
    }
}
