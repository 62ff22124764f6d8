/*
 * Entry point for the BepInEx plugin. On Awake it loads the asset bundle named frieren from beside
 * the plugin assembly, takes the prefab from it and decodes the embedded PNG atlas into a texture.
 * It then registers a suit named Frieren with ModelReplacementAPI using the FrierenBody type. Any
 * failed step logs an error and returns, so registration happens only after every step succeeds.
 */
using System.IO;
using BepInEx;
using ModelReplacement;
using UnityEngine;

namespace FrierenMod;

[BepInPlugin("calrizo.frieren", "Frieren", "0.1.8")]
[BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set during Awake; Prefab stays null if the bundle is missing or lacks the prefab.
    /// </summary>
    internal static GameObject Prefab;
    internal static Texture2D Atlas;
    private AssetBundle bundle;

    private void Awake()
    {
        string path = Path.Combine(Path.GetDirectoryName(Info.Location), "frieren");
        if (!File.Exists(path)) { Logger.LogError("Frieren asset bundle not found."); return; }
        bundle = AssetBundle.LoadFromFile(path);
        if (!bundle) { Logger.LogError("Cannot load Frieren asset bundle."); return; }
        Prefab = bundle.LoadAsset<GameObject>("assets/frieren/frieren.prefab");
        if (!Prefab) { Logger.LogError("Frieren prefab not found."); return; }
        using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("FrierenMod.Atlas.png")) using (var memory = new MemoryStream()) {
            // The 2×2 size is provisional: LoadImage resizes the texture to fit the image. Its
            // last argument, true, drops the readable CPU copy after upload.
            stream.CopyTo(memory); Atlas = new Texture2D(2, 2, TextureFormat.RGB24, true, false);
            if (!ImageConversion.LoadImage(Atlas, memory.ToArray(), true)) { Destroy(Atlas); Logger.LogError("Frieren atlas invalid."); return; }
            Atlas.name = "FrierenAtlasEmbedded"; Atlas.anisoLevel = 4;
        }
        ModelReplacementAPI.RegisterSuitModelReplacement("Frieren", typeof(FrierenBody));
        Logger.LogInfo("Frieren: registered separate suit.");
    }
}
