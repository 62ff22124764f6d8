// Stand-in for Unity's mesh update flags.
namespace UnityEngine.Rendering;

public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }
