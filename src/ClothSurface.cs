/*
 * Deforms the cloth regions of a skinned mesh on the CPU, pushing sleeves and leg cloth off
 * capsules built around the arm and leg bones. Frame builds the capsules from humanoid joints and
 * calls Deform. Deform skins each masked vertex to world space with the renderer's bone matrices,
 * offsets it, maps it back to bind space and uploads it to a private mesh copy that is swapped
 * onto the renderer. TrySoles reuses the same skinning to find the lowest boot vertex on each
 * foot. Dispose puts the original mesh back and destroys the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace FrierenMod;

internal sealed class ClothSurface : IDisposable
{
    private readonly SkinnedMeshRenderer render;
    private readonly Mesh original, working;
    /// <summary>
    /// rest holds the bind-space positions and is never written. vertices is the upload buffer, and
    /// each cloth vertex in it is reset to rest before it is solved.
    /// </summary>
    private readonly Vector3[] rest, vertices;
    private readonly BoneWeight[] weights;
    private readonly Matrix4x4[] bind, skin;
    private readonly Transform[] bones;
    private readonly Transform[] joint;
    private readonly Transform avatar;
    private readonly List<Vector4> mask;
    private readonly List<int> cloth, boots;
    private readonly SurfaceSolve.Segment[] arms, legs;
    /// <summary>
    /// dirty records that the last upload held displaced vertices, so a later frame with no
    /// displacement still uploads once to clear them.
    /// </summary>
    private bool dirty, disposed;

    internal ClothSurface(SkinnedMeshRenderer render, Animator animator)
    {
        this.render = render;
        original = render.sharedMesh; working = UnityEngine.Object.Instantiate(original);
        rest = original.vertices; vertices = original.vertices; weights = original.boneWeights;
        bind = original.bindposes; skin = new Matrix4x4[bind.Length]; bones = render.bones;
        // In the order that Frame reads them.
        joint = new[] {
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
            HumanBodyBones.Hips, HumanBodyBones.UpperChest }.Select(animator.GetBoneTransform).ToArray();
        // GetBoneTransform returns null for an unmapped optional bone, so a missing UpperChest
        // falls back to Spine.
        joint[13] ??= animator.GetBoneTransform(HumanBodyBones.Spine);
        avatar = animator.transform;
        // UV channel 2 masks the cloth: x leg cloth, y arm cloth, z boot, w left.
        mask = new List<Vector4>(); original.GetUVs(2, mask);
        // The 0.08 threshold matches the low end of the weight ramp in Deform, so borderline
        // vertices enter with near-zero weight.
        cloth = Enumerable.Range(0, mask.Count).Where(i => Mathf.Max(mask[i].x, mask[i].y) > .08f).ToList();
        boots = Enumerable.Range(0, mask.Count).Where(i => mask[i].z > .5f).ToList();
        arms = new SurfaceSolve.Segment[4]; legs = new SurfaceSolve.Segment[4];
    }

    internal int Frame()
    {
        if (disposed || !render || !render.enabled || !render.gameObject.activeInHierarchy) return 0;
        // A mesh that is neither the original nor the working copy has been put there by something
        // else and is left untouched.
        if (render.sharedMesh != original && render.sharedMesh != working) return 0;
        float scale = Mathf.Max(.2f, Mathf.Abs(avatar.lossyScale.x));
        // Side 0 reads joints 0–2 and 6–8, and side 1 reads 3–5 and 9–11. Each segment array is
        // ordered left upper, left lower, right upper, right lower.
        for (int side = 0; side < 2; side++) {
            int k = side * 3;
            arms[side * 2]     = new SurfaceSolve.Segment(joint[k].position, joint[k + 1].position, .065f * scale);
            arms[side * 2 + 1] = new SurfaceSolve.Segment(joint[k + 1].position, joint[k + 2].position, .062f * scale);
            legs[side * 2]     = new SurfaceSolve.Segment(joint[k + 6].position, joint[k + 7].position, .077f * scale);
            legs[side * 2 + 1] = new SurfaceSolve.Segment(joint[k + 7].position, joint[k + 8].position, .063f * scale);
        }
        var spine = (joint[13].position - joint[12].position).normalized;
        return Deform(arms, legs, spine, scale);
    }

    internal bool TrySoles(out Vector3 left, out Vector3 right)
    {
        // Starting at infinite height lets any finite vertex win. A side with no finite boot
        // vertex stays infinite, which makes the result false.
        left = right = new Vector3(0, float.PositiveInfinity, 0);
        if (disposed || !render || !render.enabled || !render.gameObject.activeInHierarchy || boots.Count < 20) return false;
        UpdatePose();
        foreach (var index in boots)
        {
            var p = WorldVertex(index, rest[index]);
            if (!Finite(p)) continue;
            if (mask[index].w > .5f) { if (p.y < left.y) left = p; }
            else if (p.y < right.y) right = p;
        }
        return Finite(left) && Finite(right);
    }

    internal void UpdatePose()
    {
        // Each skin matrix maps bind space to world space. A missing bone gives a zero matrix, so
        // its weight adds nothing.
        for (int k = 0; k < skin.Length; k++) skin[k] = bones[k] ? bones[k].localToWorldMatrix * bind[k] : Matrix4x4.zero;
    }

    private Matrix4x4 VertexPose(int i)
    {
        var w = weights[i]; var m = new Matrix4x4();
        var a = skin[w.boneIndex0]; var b = skin[w.boneIndex1]; var c = skin[w.boneIndex2]; var d = skin[w.boneIndex3];
        // Linear blend skinning: the four bone matrices are mixed entry by entry by their weights.
        for (int j = 0; j < 16; j++) m[j] = a[j] * w.weight0 + b[j] * w.weight1 + c[j] * w.weight2 + d[j] * w.weight3;
        return m;
    }

    internal Vector3 WorldVertex(int i, Vector3 bindVertex) => VertexPose(i).MultiplyPoint3x4(bindVertex);

    internal int Deform(SurfaceSolve.Segment[] arm, SurfaceSolve.Segment[] leg, Vector3 up, float scale)
    {
        UpdatePose();
        int count = 0;
        foreach (var i in cloth)
        {
            var bindVertex = rest[i]; vertices[i] = bindVertex;
            var objectToWorld = VertexPose(i);
            var world = objectToWorld.MultiplyPoint3x4(bindVertex);
            // Non-finite vertices are skipped, and so are vertices more than 2 times scale from
            // the hips (squared distance above 4·scale²).
            if (!Finite(world) || (world - joint[12].position).sqrMagnitude > 4 * scale * scale) continue;
            var d = mask[i]; bool sleeve = d.y > d.x;
            // The outward direction comes from the vertex's bind-space x and y, laid along the
            // avatar's right and forward and flattened against the spine. If that collapses, the
            // offset from the hips (or the chest for sleeves) is used, and after that the avatar's
            // forward.
            var outward = Vector3.ProjectOnPlane(avatar.right * bindVertex.x + avatar.forward * (-bindVertex.y - .035f), up).normalized;
            if (outward.sqrMagnitude < .5f) outward = Vector3.ProjectOnPlane(world - (sleeve ? joint[13] : joint[12]).position, up).normalized;
            if (outward.sqrMagnitude < .5f) outward = avatar.forward;
            // Sleeve directions are tilted a quarter toward the spine.
            if (sleeve) outward = (outward + up * .25f).normalized;
            var solved = world;
            for (int pass = 0; pass < 3; pass++) foreach (var seg in sleeve ? arm : leg)
                solved = SurfaceSolve.Project(solved, outward, seg, .017f * scale);
            // Unchanged vertices are skipped, and so are vertices whose pose matrix is
            // near-singular, because the inverse taken below would be unreliable.
            if ((solved - world).sqrMagnitude < 1e-9f || Mathf.Abs(objectToWorld.determinant) < 1e-5f) continue;
            // A mask of 0.29 sits halfway between 0.08 and 0.50 and gets weight 0.5, while 0.50 or
            // more gets full weight.
            float w = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.08f, .50f, Mathf.Max(d.x, d.y)));
            var delta = Vector3.ClampMagnitude(solved - world, .24f * scale) * w;
            var next = objectToWorld.inverse.MultiplyPoint3x4(world + delta);
            // The result is rejected if it lands more than 0.6 units from its rest position in
            // bind space.
            if (!Finite(next) || (next - bindVertex).sqrMagnitude > .36f) continue;
            vertices[i] = next; count++;
        }
        if (count > 0 || dirty) { working.SetVertices(vertices, 0, vertices.Length, MeshUpdateFlags.DontRecalculateBounds); if (render.sharedMesh != working) render.sharedMesh = working; }
        dirty = count > 0; return count;
    }

    private static bool Finite(Vector3 v) => !float.IsNaN(v.sqrMagnitude) && !float.IsInfinity(v.sqrMagnitude);
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        if (render && render.sharedMesh == working) render.sharedMesh = original;
        // Destroy is not permitted outside play mode, so DestroyImmediate is used there.
        if (Application.isPlaying) UnityEngine.Object.Destroy(working);
        else UnityEngine.Object.DestroyImmediate(working);
    }
}
