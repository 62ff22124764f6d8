using UnityEngine;

namespace FrierenMod;

/// <summary>
/// Capsules around the limb bones, and the push that moves a cloth point out of one.
/// </summary>
internal static class SurfaceSolve
{
    internal readonly struct Segment
    {
        public readonly Vector3 start, end;
        public readonly float radius;
        public Segment(Vector3 start, Vector3 end, float radius) { this.start = start; this.end = end; this.radius = radius; }
    }

    /// <summary>
    /// Moves p along outward onto the capsule of radius + margin, and leaves it where it is already
    /// outside.
    /// </summary>
    internal static Vector3 Project(Vector3 p, Vector3 outward, Segment segment, float margin)
        => DressContact.Outside(p, segment.start, segment.end, segment.radius + margin, outward);
}
