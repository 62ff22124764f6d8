// Example host: loads the plug-in, puts the suit "Frieren" on a player and plays poses, given as
// pairs of arm raise and leg swing in degrees, printing what each part of the mod did.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

var poses = args.Length > 0 ? args.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray() : new float[] { 0, 0, 30, 25, 70, 45, 0, 0 };
Host.Load();
var body = Host.Wear();
var model = body.replacementModel; var animator = model.GetComponentInChildren<Animator>();
for (int i = 0; i + 1 < poses.Length; i += 2)
{
    Host.Pose(body, poses[i], poses[i + 1], 30);
    Console.WriteLine($"Arms raised {poses[i]}°, left leg swung {poses[i + 1]}°:");
    foreach (var t in Host.Anchors(model, "FR_MantleAnchor_"))
        Console.WriteLine($"  {t.name}: moved {Host.Moved(t):F3}, tip {Host.ArmClearance(animator, t):F3} from the arm");
    foreach (var t in Host.Anchors(model, "FR_DressAnchor_"))
        Console.WriteLine($"  {t.name}: turned {Host.Turned(t):F1}°, hem {Host.LegClearance(animator, t):F3} from the legs");
    var (left, right) = Host.Soles(body);
    Console.WriteLine($"  cloth: {Host.ClothMoved(body)} vertices moved; soles: left {left:F3}, right {right:F3}; model at height {model.transform.position.y:F3}");
}
var renderer = model.GetComponentInChildren<SkinnedMeshRenderer>();
UnityEngine.Object.Destroy(body);
Console.WriteLine($"Suit off: the renderer has its original mesh again: {renderer.sharedMesh == Host.Prefab.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh}");
