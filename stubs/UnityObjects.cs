// Stand-in for the Unity engine's objects, components and assets, which no registry serves: a
// plain scene graph that runs the mod's code under Unity's names; it renders nothing.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Object
{
    bool destroyed;
    public virtual string name { get; set; }
    public static implicit operator bool(Object exists) => exists is { destroyed: false };
    /// <summary>
    /// Unity names a clone after its original with "(Clone)" added and, for a component, clones its
    /// whole GameObject. Here names stay the same, and a component alone is copied and keeps the
    /// same gameObject.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    { var copy = Instantiate(original); (copy as GameObject)?.transform.SetParent(parent, false); return copy; }
    // Unity destroys at the end of the frame; here it happens at once.
    public static void Destroy(Object obj) => obj.Release();
    public static void DestroyImmediate(Object obj) => obj.Release();
    internal virtual Object Copy() => (Object)MemberwiseClone();
    internal virtual void Release() => destroyed = true;
}

public sealed class GameObject : Object
{
    List<Component> components = new();
    public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
    public Transform transform => (Transform)components[0];
    /// <summary>
    /// Nothing can be set inactive here, so this is true for any object not yet destroyed.
    /// </summary>
    public bool activeInHierarchy => this;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.gameObject = this; components.Add(c); (c as MonoBehaviour)?.Send("Awake");
        return c;
    }
    internal void Remove(Component c) => components.Remove(c);
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        => components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    // Copies the hierarchy with its components; references into it, such as a skinned renderer's
    // bones, are pointed at the copy.
    internal override Object Copy()
    {
        var map = new Dictionary<Object, Object>();
        var copy = CopyTree(map);
        foreach (var c in copy.GetComponentsInChildren<Component>(true)) c.Remap(map);
        return copy;
    }

    GameObject CopyTree(Dictionary<Object, Object> map)
    {
        var g = (GameObject)MemberwiseClone(); g.components = new();
        foreach (var c in components) { var k = (Component)c.Copy(); k.gameObject = g; g.components.Add(k); map[c] = k; }
        foreach (var child in transform.children) child.gameObject.CopyTree(map).transform.SetParent(g.transform, false);
        return g;
    }

    internal override void Release()
    {
        transform.SetParent(null, false);
        foreach (var t in transform.children.ToArray()) t.gameObject.Release();
        foreach (var c in components.ToArray()) c.Release();
        base.Release();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    internal virtual void Remap(Dictionary<Object, Object> map) { }
    internal override void Release() { gameObject.Remove(this); base.Release(); }
}

// Unity sends Awake when the component is added and OnDestroy when it is destroyed, to whichever
// of them the class declares, public or not.
public class MonoBehaviour : Component
{
    internal void Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    internal override void Release() { Send("OnDestroy"); base.Release(); }
}

public class Transform : Component
{
    internal List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public Transform parent { get; private set; }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    // All callers here keep the local position.
    public void SetParent(Transform p, bool worldPositionStays) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
    public Matrix4x4 localToWorldMatrix => (parent ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Vector3 position
    {
        get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
        set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get => parent ? parent.rotation * localRotation : localRotation;
        set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
    }
    /// <summary>
    /// Multiplies the scales axis by axis and ignores rotation; Unity derives it from the full
    /// world matrix, which differs under rotated parents that are scaled unevenly.
    /// </summary>
    public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformPoint(Vector3 position) => localToWorldMatrix.inverse.MultiplyPoint3x4(position);
    public Vector3 InverseTransformVector(Vector3 vector) => localToWorldMatrix.inverse.MultiplyVector(vector);
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    internal override Object Copy() { var t = (Transform)base.Copy(); t.children = new(); t.parent = null; return t; }
}

public enum HumanBodyBones
{
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine,
    LeftUpperArm = 13, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54
}

// Without an avatar asset, a bone is the transform under the animator named after it.
public sealed class Animator : Component
{
    public bool isHuman => GetBoneTransform(HumanBodyBones.Hips);
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == humanBoneId.ToString());
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    /// <summary>
    /// Unity's getter hands back material instances made for this renderer; here the stored array
    /// itself is returned.
    /// </summary>
    public Material[] materials { get; set; } = new Material[0];
}

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
    internal override void Remap(Dictionary<Object, Object> map) => bones = bones.Select(b => b && map.TryGetValue(b, out var c) ? (Transform)c : b).ToArray();
}

/// <summary>
/// Unity returns null for a shader it cannot find; this always returns a new shader with that name.
/// </summary>
public sealed class Shader : Object { public static Shader Find(string name) => new() { name = name }; }

public sealed class Material : Object
{
    public Material(Shader shader) { }
    public Texture mainTexture { get; set; }
}

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public int anisoLevel { get; set; }
}

public enum TextureFormat { RGB24 = 3 }

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { this.width = width; this.height = height; }
}

public static class ImageConversion
{
    static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    // Takes the size from the PNG's header; there are no pixels to decode for a renderer here.
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
        // Unity also loads JPG data; here anything but a PNG header of at least 24 bytes returns
        // false and leaves the size unchanged.
        if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
        tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)); tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }
}

public sealed class Mesh : Object
{
    Vector3[] points = new Vector3[0];
    Dictionary<int, List<Vector4>> channels = new();
    public Vector3[] vertices { get => (Vector3[])points.Clone(); set => points = (Vector3[])value.Clone(); }
    /// <summary>
    /// Unity's getters for these two return copies; here the stored array is returned, and a copied
    /// mesh shares it with its original.
    /// </summary>
    public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
    public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (channels.TryGetValue(channel, out var list)) uvs.AddRange(list); }
    public void SetUVs(int channel, List<Vector4> uvs) => channels[channel] = uvs.ToList();
    public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => points = inVertices.Skip(start).Take(length).ToArray();
    internal override Object Copy() { var m = (Mesh)base.Copy(); m.points = vertices; m.channels = new(channels); return m; }
}

// The host puts the bundle's assets into Assets by name; a bundle file here holds no data of its own.
public sealed class AssetBundle : Object
{
    public static readonly Dictionary<string, Object> Assets = new();
    public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
    public T LoadAsset<T>(string name) where T : Object => Assets.TryGetValue(name, out var asset) ? asset as T : null;
}

public static class Application { public static bool isPlaying => true; }

// The host runs at a steady 60 frames a second.
public static class Time { public static float deltaTime => 1f / 60; }
