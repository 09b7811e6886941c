// Stand-in for Unity's UnityEngine.Bounds (engine not rebuilt): axis-aligned box given by centre and size.
using System;

namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 extents { get => size * 0.5f; set => size = value * 2f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Equals(Bounds other) => center.Equals(other.center) && size.Equals(other.size);
        public override bool Equals(object obj) => obj is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(center, size);
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }
}
