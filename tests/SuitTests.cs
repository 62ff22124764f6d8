/*
 * Runs the suit plug-in end to end through the host helper: each test loads the assets, wears the
 * suit to get a body replacement, poses it and checks the result. Calls go in that order: Load
 * before Wear, and Wear before Pose. AssetBundle.Assets and ModelReplacementAPI.RegisteredSuits
 * are static and shared by every test, which is why the tests run one at a time. The first test
 * clears both so it can check registration from an empty state.
 */
using System.Linq;
using FrierenMod;
using ModelReplacement;
using UnityEngine;
using Xunit;

// The tests share the bundle's assets and the registered suits.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plug-in and wears the suit as the example host does, on its rig.
public class SuitTests
{
    /// <summary>
    /// Both helpers take the first match in a depth-first search from the model root: a node's own
    /// components come before its children's. Any later animator or renderer is never used.
    /// </summary>
    static Animator AnimatorOf(BodyReplacementBase body) => body.replacementModel.GetComponentInChildren<Animator>();
    static SkinnedMeshRenderer RendererOf(BodyReplacementBase body) => body.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>();

    [Fact]
    public void LoadRegistersTheSuitOnlyWhenThePrefabLoads()
    {
        // Clearing both tables removes what earlier tests loaded or registered, so adding the
        // plug-in alone leaves Wear with nothing to return.
        ModelReplacementAPI.RegisteredSuits.Clear(); AssetBundle.Assets.Clear();
        new GameObject("BepInEx").AddComponent<Plugin>();
        Assert.Null(Host.Wear());
        Host.Load();
        Assert.NotNull(Host.Wear());
    }

    [Fact]
    public void WearingPutsACopyOfThePrefabWithTheAtlasOnThePlayer()
    {
        Host.Load();
        var body = Host.Wear(); var model = body.replacementModel;
        // The worn model must be a copy under the body: not the prefab object itself, but with the
        // same transform names in the same order.
        Assert.NotSame(Host.Prefab, model);
        Assert.Same(body.transform, model.transform.parent);
        Assert.Equal(Host.Prefab.GetComponentsInChildren<Transform>().Select(t => t.name), model.GetComponentsInChildren<Transform>().Select(t => t.name));
        // Exactly one material must exist across all renderers. Its 4 by 4 size comes from the PNG
        // header, since the stub decodes no pixels.
        var atlas = Assert.Single(model.GetComponentsInChildren<Renderer>().SelectMany(r => r.materials)).mainTexture;
        Assert.Equal((4, 4), (atlas.width, atlas.height));
    }

    [Fact]
    public void MantleEasesClearOfARaisedArm()
    {
        Host.Load();
        var body = Host.Wear(); var a = AnimatorOf(body);
        var anchor = Host.Anchors(body.replacementModel, "FR_MantleAnchor_L_10")[0];
        Host.Pose(body, 30, 0, 0);
        // With 0 as the last argument the anchor still sits within 0.04 of the raised arm.
        Assert.True(Host.ArmClearance(a, anchor) < .04f);
        Host.Pose(body, 30, 0, 1);
        var first = Host.Moved(anchor);
        Host.Pose(body, 30, 0, 60);
        // Posed with 1 as the last argument, the anchor must already have moved between a fifth
        // and four fifths of its move at 60. For example, 0.01 of 0.03 passes, while the whole
        // move at once or no move fails.
        Assert.InRange(first, .2f * Host.Moved(anchor), .8f * Host.Moved(anchor));
        Assert.True(Host.ArmClearance(a, anchor) > .058f);
        Host.Pose(body, 150, 0, 60);
        // With 150 instead of 30 as the first argument, the anchor must end past its rest local z.
        Assert.True(anchor.localPosition.z > Host.Rest(anchor).localPosition.z);
    }

    [Fact]
    public void DressTurnsOutOfASwungLeg()
    {
        Host.Load();
        var body = Host.Wear(); var a = AnimatorOf(body);
        var anchor = Host.Anchors(body.replacementModel, "FR_DressAnchor_5")[0];
        Host.Pose(body, 0, 25, 0);
        Assert.True(Host.LegClearance(a, anchor) < .06f);
        Host.Pose(body, 0, 25, 60);
        Assert.True(Host.LegClearance(a, anchor) > .076f);
        Assert.InRange(Host.Turned(anchor), 1, 38);
        // The Animator stub finds bones by name, so the fresh copy has no UpperChest bone; the
        // dress must still turn without it.
        Host.Anchors(Host.Prefab, "UpperChest")[0].name = "Spine";
        body = Host.Wear();
        Host.Pose(body, 0, 25, 60);
        Assert.True(Host.Turned(Host.Anchors(body.replacementModel, "FR_DressAnchor_5")[0]) > 1);
    }

    [Fact]
    public void ClothLeavesTheLimbsAndReturnsToBind()
    {
        Host.Load();
        var body = Host.Wear(); var a = AnimatorOf(body); var r = RendererOf(body); var original = r.sharedMesh;
        Host.Pose(body, 30, 25, 1);
        Assert.True(Host.ClothMoved(body) > 0);
        var mask = Host.Mask(original);
        // Every vertex whose mask y is above 0.5 must lie more than 0.064 from both upper arms.
        Assert.All(Enumerable.Range(0, mask.Count).Where(i => mask[i].y > .5f), i => Assert.True(Host.Clearance(a, Host.World(r, i), HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm) > .064f));
        Host.Pose(body, 0, 0, 1);
        Assert.Equal(0, Host.ClothMoved(body));
        // Destroying the body must hand the renderer back the very mesh it had before the cloth
        // ran.
        Object.Destroy(body);
        Assert.Same(original, r.sharedMesh);
    }

    [Fact]
    public void ClothLeavesARendererThatIsOffOrShowsAnotherMesh()
    {
        Host.Load();
        var body = Host.Wear(); var r = RendererOf(body);
        r.enabled = false;
        Host.Pose(body, 30, 25, 1);
        Assert.Equal(0, Host.ClothMoved(body));
        // With the renderer off, the cloth does nothing and the model is not lifted from a height
        // of 0.
        Assert.Equal(0, body.replacementModel.transform.position.y);
        // The renderer now shows a copy, not the mesh that was worn; the cloth must leave it alone
        // and keep it in place after destroy.
        r.enabled = true; var other = Object.Instantiate(r.sharedMesh); r.sharedMesh = other;
        Host.Pose(body, 30, 25, 1);
        Assert.Equal(0, Host.ClothMoved(body));
        Object.Destroy(body);
        Assert.Same(other, r.sharedMesh);
    }

    [Fact]
    public void LowerSoleRestsAtThePlayersHeightGivenEnoughBootVertices()
    {
        Host.Load();
        var body = Host.Wear(5);
        Host.Pose(body, 0, 25, 1);
        var (left, right) = Host.Soles(body);
        // With the player at height 5, the lower right sole must sit at 5 to four places, and the
        // left one above it.
        Assert.Equal(5, right, 4);
        Assert.True(left > right);
        Host.Load(bootsPerFoot: 9);
        body = Host.Wear(5);
        Host.Pose(body, 0, 25, 1);
        // With 9 boot vertices per foot, the model root itself ends at height 5.
        Assert.Equal(5, body.replacementModel.transform.position.y, 4);
    }
}
