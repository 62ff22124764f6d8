// Stand-in for ModelReplacementAPI, which no registry serves: the suit registry, the call that
// puts a suit on a player, and the body replacement base that shows the suit's model there.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModelReplacement;

public static class ModelReplacementAPI
{
    public static readonly Dictionary<string, Type> RegisteredSuits = new();
    public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacement) => RegisteredSuits[suitNameToReplace] = bodyReplacement;

    // The host's call: a suit that is not registered puts nothing on.
    public static BodyReplacementBase WearSuit(GameObject player, string suitName)
        => RegisteredSuits.TryGetValue(suitName, out var type) ? (BodyReplacementBase)player.AddComponent(type) : null;
}

public abstract class BodyReplacementBase : MonoBehaviour
{
    public GameObject replacementModel;
    protected abstract GameObject LoadAssetsAndReturnModel();
    protected virtual void AddModelScripts() { }
    protected virtual void Awake() { replacementModel = Instantiate(LoadAssetsAndReturnModel(), transform); AddModelScripts(); }
    public virtual void LateUpdate() { replacementModel.transform.position = transform.position; replacementModel.transform.rotation = transform.rotation; }
    protected virtual void OnDestroy() => Destroy(replacementModel);
}
