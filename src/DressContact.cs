/*
 * Rotates dress anchor bones each frame so that the middle and tip points of each chain sit
 * outside capsules around both thighs and both shins. The constructor records each anchor's rest
 * local rotation and, in anchor space, its middle point, its tip point and an outward direction.
 * Frame solves a world rotation starting from the rest pose, caps and smooths it, and applies it
 * on top of the rest rotation.
 */
using System.Linq;
using UnityEngine;

namespace FrierenMod;

internal sealed class DressContact
{
    private class Panel
    {
        public Transform anchor;
        public Quaternion rest, filtered = Quaternion.identity;
        public Vector3 far, mid;
        public Vector3 outwards;
    }

    private readonly Animator avatar;
    private readonly Panel[] panels;
    private readonly Transform[] hips = new Transform[2], knees = new Transform[2], ankles = new Transform[2];

    public DressContact(Animator a)
    {
        avatar = a;
        panels = new Panel[0];
        if (!a || !a.isHuman) return;
        hips[0] = a.GetBoneTransform(HumanBodyBones.LeftUpperLeg); hips[1] = a.GetBoneTransform(HumanBodyBones.RightUpperLeg);
        knees[0] = a.GetBoneTransform(HumanBodyBones.LeftLowerLeg); knees[1] = a.GetBoneTransform(HumanBodyBones.RightLowerLeg);
        ankles[0] = a.GetBoneTransform(HumanBodyBones.LeftFoot); ankles[1] = a.GetBoneTransform(HumanBodyBones.RightFoot);
        var center = a.GetBoneTransform(HumanBodyBones.Hips);
        panels = a.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("FR_DressAnchor_")).Select(t =>
        {
            // The middle point is three first-children down from the anchor, and the tip is one
            // level deeper when a child exists.
            var middle = t.GetChild(0).GetChild(0).GetChild(0);
            var authoredTip = middle.childCount > 0 ? middle.GetChild(0) : middle;
            var axis = (hips[0].position - hips[1].position).normalized;
            var spine = Vector3.ProjectOnPlane((a.GetBoneTransform(HumanBodyBones.UpperChest) ?? a.GetBoneTransform(HumanBodyBones.Spine)).position - center.position, axis).normalized;
            // outwards is the hips-to-tip direction flattened against the spine. It is stored in
            // anchor space so that Frame can turn it by the anchor's rest rotation.
            return new Panel {
                anchor = t, rest = t.localRotation, far = t.InverseTransformPoint(authoredTip.position), mid = t.InverseTransformPoint(middle.position),
                outwards = t.InverseTransformDirection(Vector3.ProjectOnPlane(authoredTip.position - center.position, spine).normalized)
            };
        }).ToArray();
    }

    public int Count => panels.Length;

    /// <summary>
    /// Rather than pushing radially, this moves p along outward (made perpendicular to the segment)
    /// by the step that puts it exactly on the radius. With radius 0.077 and a delta of 0.03 lying
    /// along that direction, the step is -0.03 + 0.077 = 0.047. If outward runs along the segment,
    /// the radial direction is used instead.
    /// </summary>
    internal static Vector3 Outside(Vector3 p, Vector3 start, Vector3 end, float radius, Vector3 outward)
    {
        var segment = end - start;
        var nearest = start + segment * Mathf.Clamp01(Vector3.Dot(p - start, segment) / Mathf.Max(segment.sqrMagnitude, 1e-8f));
        var delta = p - nearest;
        if (delta.sqrMagnitude >= radius * radius) return p;
        var direction = Vector3.ProjectOnPlane(outward, segment.normalized).normalized;
        if (direction.sqrMagnitude < .5f) direction = delta.sqrMagnitude > 1e-6f ? delta.normalized : outward;
        float projection = Vector3.Dot(delta, direction);
        return p + direction * (-projection + Mathf.Sqrt(Mathf.Max(0, projection * projection + radius * radius - delta.sqrMagnitude)));
    }

    public void Frame(float dt)
    {
        if (!avatar || hips.Any(t => !t) || knees.Any(t => !t) || ankles.Any(t => !t)) return;
        float scale = Mathf.Abs(avatar.transform.lossyScale.x);
        // At dt 1/60 this gives about 0.38.
        float alpha = 1 - Mathf.Exp(-Mathf.Max(0, dt) * 29);
        foreach (var p in panels)
        {
            var anchor = p.anchor; var parent = anchor.parent;
            var origin = anchor.position;
            var rest = parent.rotation * p.rest;
            var outward = rest * p.outwards;
            var far = anchor.TransformPoint(p.far) - origin;
            // Points are rotated from the anchor's current rotation back to its rest rotation, so
            // each frame's solve starts from the rest pose rather than from the last result.
            far = rest * Quaternion.Inverse(anchor.rotation) * far;
            var mid = anchor.TransformPoint(p.mid) - origin;
            mid = rest * Quaternion.Inverse(anchor.rotation) * mid;
            var target = Quaternion.identity;
            // Five passes alternate between the tip and the middle point. Each push becomes a
            // rotation about origin that is composed onto target.
            for (int pass = 0; pass < 5; pass++) for (int which = 0; which < 2; which++) {
                var before = target * (which == 0 ? far : mid);
                var point = origin + before;
                for (int side = 0; side < 2; side++) {
                    point = Outside(point, hips[side].position, knees[side].position, .077f * scale, outward);
                    point = Outside(point, knees[side].position, ankles[side].position, .064f * scale, outward);
                }
                if ((point - (origin + before)).sqrMagnitude > 1e-8f)
                    target = Quaternion.FromToRotation(before, point - origin) * target;
            }
            // The correction is capped at 38 degrees from rest.
            target = Quaternion.RotateTowards(Quaternion.identity, target, 38);
            // The world-space rotation is conjugated into the parent's frame so that it can be
            // applied before the local rest rotation.
            var localTarget = Quaternion.Inverse(parent.rotation) * target * parent.rotation;
            p.filtered = Quaternion.Slerp(p.filtered, localTarget, alpha);
            anchor.localRotation = p.filtered * p.rest;
        }
    }
}
