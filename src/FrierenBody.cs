/*
 * Shows the suit on a player: the base Awake instantiates the prefab and calls AddModelScripts,
 * which textures it and builds the cape, dress and cloth helpers that LateUpdate drives each
 * frame.
 */
using ModelReplacement;
using UnityEngine;

namespace FrierenMod;

/// <summary>
/// The "Frieren" suit: the prefab with the atlas, posed each frame and set down on its soles.
/// </summary>
public sealed class FrierenBody : BodyReplacementBase
{
    private Animator animator;
    private CapePose cape;
    private DressContact dress;
    /// <summary>
    /// Stays null when the model has no skinned renderer; LateUpdate then skips the cloth and sole
    /// steps.
    /// </summary>
    private ClothSurface cloth;

    protected override GameObject LoadAssetsAndReturnModel() => Plugin.Prefab;

    protected override void AddModelScripts()
    {
        foreach (var r in replacementModel.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.materials) m.mainTexture = Plugin.Atlas;
        animator = replacementModel.GetComponentInChildren<Animator>(true);
        cape = new CapePose(animator); dress = new DressContact(animator);
        var skinned = replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (skinned) cloth = new ClothSurface(skinned, animator);
    }

    public override void LateUpdate()
    {
        // Resets the model to the player first, so the sole offset added below never accumulates
        // across frames.
        base.LateUpdate();
        cape.Frame(animator, Time.deltaTime);
        dress.Frame(Time.deltaTime);
        if (cloth == null) return;
        cloth.Frame();
        // The lower sole rests at the player's height.
        if (cloth.TrySoles(out var left, out var right))
            replacementModel.transform.position += Vector3.up * (transform.position.y - Mathf.Min(left.y, right.y));
    }

    /// <summary>
    /// The cloth is disposed before the base destroys the model.
    /// </summary>
    protected override void OnDestroy() { cloth?.Dispose(); base.OnDestroy(); }
}
