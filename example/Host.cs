// The host's part: loads the plug-in with a rig in the bundle in the missing prefab's place, puts
// the suit on a player, poses it and measures what the mod did, for Program and the tests.
using System.Collections.Generic;
using System.Linq;
using FrierenMod;
using ModelReplacement;
using UnityEngine;

public static class Host
{
    public const string PrefabPath = "assets/frieren/frieren.prefab";
    public static GameObject Prefab => (GameObject)AssetBundle.Assets[PrefabPath];

    public static void Load(int bootsPerFoot = 12)
    {
        AssetBundle.Assets[PrefabPath] = Rig(bootsPerFoot);
        new GameObject("BepInEx").AddComponent<Plugin>();
    }

    public static BodyReplacementBase Wear(float height = 0)
    {
        var player = new GameObject("Player");
        player.transform.position = new Vector3(0, height, 0);
        return ModelReplacementAPI.WearSuit(player, "Frieren");
    }

    // Both arms raised forward and the left leg swung forward, in degrees, held for some frames.
    public static void Pose(BodyReplacementBase body, float raise, float swing, int frames)
    {
        var a = body.replacementModel.GetComponentInChildren<Animator>();
        a.GetBoneTransform(HumanBodyBones.LeftUpperArm).localRotation = a.GetBoneTransform(HumanBodyBones.RightUpperArm).localRotation = Quaternion.AngleAxis(-raise, Vector3.right);
        a.GetBoneTransform(HumanBodyBones.LeftUpperLeg).localRotation = Quaternion.AngleAxis(-swing, Vector3.right);
        for (int i = 0; i < frames; i++) body.LateUpdate();
    }

    public static Transform[] Anchors(GameObject model, string prefix) => model.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith(prefix)).ToArray();
    public static Transform Rest(Transform anchor) => Anchors(Prefab, anchor.name)[0];
    public static float Moved(Transform anchor) => (anchor.localPosition - Rest(anchor).localPosition).magnitude;
    public static float Turned(Transform anchor) => Quaternion.Angle(anchor.localRotation, Rest(anchor).localRotation);
    public static Transform Tip(Transform anchor, int depth) => depth == 0 ? anchor : Tip(anchor.GetChild(0), depth - 1);

    // Distance from p to the nearest of the limbs whose upper bones are given; Unity numbers the
    // lower bone and the hand or foot two and four after the upper bone.
    public static float Clearance(Animator a, Vector3 p, params HumanBodyBones[] uppers) => uppers.Min(upper =>
    {
        var at = new[] { 0, 2, 4 }.Select(k => a.GetBoneTransform(upper + k).position).ToArray();
        return Enumerable.Range(1, 2).Min(i => (p - Vector3.Lerp(at[i - 1], at[i], Vector3.Dot(p - at[i - 1], at[i] - at[i - 1]) / (at[i] - at[i - 1]).sqrMagnitude)).magnitude);
    });

    public static float ArmClearance(Animator a, Transform mantle) => Clearance(a, Tip(mantle, 3).position, mantle.name.Contains("_L_") ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
    public static float LegClearance(Animator a, Transform dress) => Clearance(a, Tip(dress, 4).position, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg);

    public static int ClothMoved(BodyReplacementBase body)
    {
        var bind = Prefab.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.vertices;
        var now = body.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.vertices;
        return Enumerable.Range(0, bind.Length).Count(i => (now[i] - bind[i]).sqrMagnitude > 1e-12f);
    }

    // A vertex in world space; each of the rig's vertices is held by one bone.
    public static Vector3 World(SkinnedMeshRenderer r, int i)
    {
        var bone = r.sharedMesh.boneWeights[i].boneIndex0;
        return (r.bones[bone].localToWorldMatrix * r.sharedMesh.bindposes[bone]).MultiplyPoint3x4(r.sharedMesh.vertices[i]);
    }

    public static List<Vector4> Mask(Mesh mesh) { var mask = new List<Vector4>(); mesh.GetUVs(2, mask); return mask; }

    // The lowest boot vertex on each side, in world space.
    public static (float left, float right) Soles(BodyReplacementBase body)
    {
        var r = body.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(); var mask = Mask(r.sharedMesh);
        float Lowest(float left) => Enumerable.Range(0, mask.Count).Where(i => mask[i].z > .5f && mask[i].w == left).Min(i => World(r, i).y);
        return (Lowest(1), Lowest(0));
    }

    static Transform Bone(string name, Transform parent, float x, float y, float z)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false); t.localPosition = new Vector3(x, y, z);
        return t;
    }

    static void Chain(Transform anchor, int depth, Vector3 step) { for (int i = 0; i < depth; i++) anchor = Bone("Link", anchor, step.x, step.y, step.z); }

    // Humanoid bones, mantle and dress anchors, and a mesh with cloth beside the upper arms and
    // thighs and boots under the feet, masked in UV channel 2.
    public static GameObject Rig(int bootsPerFoot)
    {
        var root = new GameObject("Frieren"); root.AddComponent<Animator>();
        var hips = Bone("Hips", root.transform, 0, 1, 0);
        var chest = Bone("UpperChest", hips, 0, .45f, 0);
        var bones = new List<Transform> { hips, chest };
        var vertices = new List<Vector3>(); var weights = new List<BoneWeight>(); var mask = new List<Vector4>();
        // The exported mesh has x right, y back, z up; the rig stands with y up and z forward.
        void Vertex(float x, float y, float z, int bone, Vector4 m)
        { vertices.Add(new Vector3(x, -z, y)); weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1 }); mask.Add(m); }
        foreach (var (side, sx) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            var arm = Bone(side + "UpperArm", chest, sx * .2f, 0, 0);
            Bone(side + "Hand", Bone(side + "LowerArm", arm, 0, -.28f, 0), 0, -.25f, 0);
            bones.Add(Bone(side + "Foot", Bone(side + "LowerLeg", Bone(side + "UpperLeg", hips, sx * .1f, -.05f, 0), 0, -.45f, 0), 0, -.42f, 0));
            foreach (var (index, x, z) in new[] { ("01", .2f, -.06f), ("04", .27f, .03f), ("07", .27f, -.03f), ("10", .2f, .06f) })
                Chain(Bone($"FR_MantleAnchor_{side[0]}_{index}", chest, sx * x, .04f, z), 3, new Vector3(0, -.07f, 0));
            for (int i = 0; i < 3; i++)
            {
                Vertex(sx * .2f, 1.25f + .05f * i, .1f, 1, new Vector4(0, 1, 0, 0));
                Vertex(sx * .1f, .6f + .1f * i, .11f, 0, new Vector4(1, 0, 0, 0));
            }
            for (int i = 0; i < bootsPerFoot; i++) Vertex(sx * .1f + .02f * (i % 2), .03f, .01f * i - .04f, bones.Count - 1, new Vector4(0, 0, 1, sx < 0 ? 1 : 0));
        }
        for (int i = 0; i < 6; i++)
        {
            var turn = Quaternion.AngleAxis(30 + 60 * i, Vector3.up);
            var at = turn * new Vector3(0, -.05f, .15f); var step = turn * new Vector3(0, -.13f, .03f);
            Chain(Bone("FR_DressAnchor_" + i, hips, at.x, at.y, at.z), 4, step);
        }
        var body = Bone("Body", root.transform, 0, 0, 0); body.localRotation = Quaternion.AngleAxis(-90, Vector3.right);
        var renderer = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer.bones = bones.ToArray(); renderer.materials = new[] { new Material(Shader.Find("Standard")) };
        renderer.sharedMesh = new Mesh { vertices = vertices.ToArray(), boneWeights = weights.ToArray(), bindposes = bones.Select(b => b.localToWorldMatrix.inverse * body.localToWorldMatrix).ToArray() };
        renderer.sharedMesh.SetUVs(2, mask);
        return root;
    }
}
