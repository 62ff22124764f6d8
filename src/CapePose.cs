/*
 * Moves mantle anchor bones each frame so that their chain tips clear the upper arms and forearms
 * and lift toward the arm as it rises. The constructor collects the anchors and arm bones from a
 * humanoid Animator. Frame builds a skeleton-relative frame from a left axis, the spine and the
 * back direction. For each panel it then computes a clamped world offset, smooths it exponentially
 * and writes it into the anchor's local position on top of the stored rest pose.
 */
using System.Linq;
using UnityEngine;

namespace FrierenMod;

internal sealed class CapePose
{
    /// <summary>
    /// Per-anchor state. tipParent is the chain tip's position in the anchor parent's space at
    /// construction, so the unposed tip can be rebuilt each frame without feedback from the offset
    /// already applied. delta is the smoothed offset in that same parent space.
    /// </summary>
    private sealed class Panel
    {
        public Transform t, tip;
        public Vector3 rest, tipParent, delta;
        public Quaternion rotation;
        public int side, index;
    }

    private readonly Panel[] panels;
    private readonly Transform chest, hips, body;
    private readonly Transform[] upper = new Transform[2], lower = new Transform[2], hand = new Transform[2];

    public CapePose(Animator a)
    {
        panels = new Panel[0];
        if (!a || !a.isHuman) return;
        body = a.transform;
        chest = a.GetBoneTransform(HumanBodyBones.UpperChest);
        hips = a.GetBoneTransform(HumanBodyBones.Hips);
        upper[0] = a.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        upper[1] = a.GetBoneTransform(HumanBodyBones.RightUpperArm);
        lower[0] = a.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        lower[1] = a.GetBoneTransform(HumanBodyBones.RightLowerArm);
        hand[0] = a.GetBoneTransform(HumanBodyBones.LeftHand);
        hand[1] = a.GetBoneTransform(HumanBodyBones.RightHand);
        panels = a.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.StartsWith("FR_MantleAnchor_"))
            .Select(t =>
            {
                var tip = t;
                // The tip is found by following first children down at most three levels, and the
                // walk stops early at a leaf.
                for (int i = 0; i < 3 && tip.childCount > 0; i++) tip = tip.GetChild(0);
                // side is 0 for names containing _L_ and 1 otherwise. index is parsed from the
                // last two characters, so a name ending in 07 gives 7, and Frame tests it for 1,
                // 4, 7 and 10.
                return new Panel
                {
                    t = t, tip = tip, tipParent = t.parent.InverseTransformPoint(tip.position),
                    rest = t.localPosition, rotation = t.localRotation,
                    side = t.name.Contains("_L_") ? 0 : 1,
                    index = int.Parse(t.name.Substring(t.name.Length - 2))
                };
            }).ToArray();
    }

    public int Count => panels.Length; // 0 if nothing to drive

    /// <summary>
    /// Returns the closest point to p on segment a–b with the projection parameter clamped to 0..1.
    /// The Max keeps a zero-length segment from dividing by zero, and that case returns a.
    /// </summary>
    private static Vector3 Nearest(Vector3 p, Vector3 a, Vector3 b)
    { var s = b - a; return a + s * Mathf.Clamp01(Vector3.Dot(p - a, s) / Mathf.Max(s.sqrMagnitude, 1e-8f)); }

    /// <summary>
    /// Pushes p out to exactly radius from the segment when it lies closer, and a point lying on
    /// the segment moves along fallback instead. With radius 0.059 and p 0.03 from its nearest
    /// point, p ends up 0.059 away in the same direction.
    /// </summary>
    private static Vector3 Away(Vector3 p, Vector3 a, Vector3 b, float radius, Vector3 fallback)
    {
        var n = Nearest(p, a, b); var o = p - n;
        if (o.sqrMagnitude >= radius * radius) return p;
        return n + (o.sqrMagnitude > 1e-6f ? o.normalized : fallback) * radius;
    }

    public void Frame(Animator a, float dt)
    {
        if (!chest || !hips || !upper[0] || !upper[1] || !lower[0] || !lower[1] || !hand[0] || !hand[1]) return;
        var axis = (upper[0].position - upper[1].position).normalized; // player's left
        var spine = Vector3.ProjectOnPlane(chest.position - hips.position, axis).normalized;
        // Normalizing a near-zero vector yields zero, so this rejects poses where the shoulders
        // coincide or the spine lies along the shoulder axis.
        if (axis.sqrMagnitude < .9f || spine.sqrMagnitude < .9f) return;
        var back = Vector3.Cross(axis, spine); // skeleton-relative, minimal tilt
        // Back is flipped so that it points against the body's forward direction.
        if (Vector3.Dot(body.forward, back) > 0) back = -back;
        var scale = Mathf.Max(.001f, Mathf.Abs(body.lossyScale.x));
        // Frame-rate independent smoothing factor: at dt 1/60 it is about 0.41, and at dt 0 it is
        // 0, so nothing moves.
        var alpha = 1 - Mathf.Exp(-Mathf.Max(dt, 0) * 32);

        foreach (var q in panels)
        {
            int s = q.side;
            var shoulder = upper[s].position;
            var elbow    = lower[s].position;
            var wrist    = hand[s].position;
            var armDir = (elbow - shoulder).normalized;
            var inward = s == 0 ? axis : -axis;
            float shrug = Vector3.Dot(armDir, spine);
            // The arm's dot with the spine is about -1 for a hanging arm, which maps to 0, and
            // raise reaches 1 at 0.52 or above.
            float raise = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.87f, .52f, shrug));
            bool high = q.index == 4 || q.index == 7;
            var parentTransform = q.t.parent;
            var rawTip = parentTransform.TransformPoint(q.tipParent);
            var preferred = q.index == 1 ? back : q.index == 10 ? -back : inward;
            var outDir = Vector3.ProjectOnPlane(spine * .7f + preferred * .77f, armDir).normalized;
            if (outDir.sqrMagnitude < .1f) outDir = inward;
            float bone = .059f * scale, forearm = .057f * scale;
            // Target point along the upper arm (77% for index 7, 57% for index 4, 30% otherwise),
            // lifted off the arm by its capsule radius plus a small margin.
            var request = Vector3.Lerp(shoulder, elbow, q.index == 7 ? .77f : q.index == 4 ? .57f : .3f)
                        + outDir * (bone + .02f * scale);
            // The raw tip is pulled toward the request by up to 84% for the two high panels or 44%
            // for the rest. It is then pushed out of the upper-arm and forearm capsules in that
            // order, and the resulting offset is capped at 0.34 times scale.
            var wanted = Vector3.ClampMagnitude(
                Away(Away(Vector3.Lerp(rawTip, request, raise * (high ? .84f : .44f)),
                          shoulder, elbow, bone, outDir), elbow, wrist, forearm, outDir) - rawTip,
                .34f * scale);
            var local = parentTransform.InverseTransformVector(wanted);
            // Because rotation is reset to its stored value each frame, only the smoothed position
            // offset carries over between frames.
            q.delta = Vector3.Lerp(q.delta, local, alpha);
            q.t.localPosition = q.rest + q.delta;
            q.t.localRotation = q.rotation;
        }
    }
}
