/*
 * Stand-in for the Unity game engine: the part of UnityEngine that src/ calls. Objects, components
 * and transforms keep a real hierarchy with real vector and quaternion math; a destroyed object
 * compares equal to null. The renderer is a plain stand-in: Camera.RenderAll, called by the host
 * program at the end of each frame, fills each enabled camera's target with its clear colour.
 * JPEG encoding and decoding are handed on to StbImageWriteSharp and StbImageSharp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine;

public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-6f ? this / magnitude : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => FormattableString.Invariant($"({x:0.000}, {y:0.000}, {z:0.000})");
}

public struct Vector4 {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    static Quaternion Axis(Vector3 axis, float degrees) {
        float half = degrees * MathF.PI / 360f, s = MathF.Sin(half);
        return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
    }
    /// <summary>
    /// Unity's order: z first, then x, then y.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) {
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2;
        return v + t * q.w + Vector3.Cross(u, t);
    }
    public static Quaternion LookRotation(Vector3 forward, Vector3 up) {
        var z = forward.normalized;
        var x = Vector3.Cross(up, z).normalized;
        if (x.sqrMagnitude < 1e-6f) x = Vector3.Cross(Mathf.Abs(z.y) < .9f ? Vector3.up : Vector3.right, z).normalized;
        var y = Vector3.Cross(z, x);
        // Columns x, y, z form the rotation matrix.
        float trace = x.x + y.y + z.z;
        if (trace > 0) { float s = MathF.Sqrt(trace + 1) * 2; return new((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s / 4); }
        if (x.x > y.y && x.x > z.z) { float s = MathF.Sqrt(1 + x.x - y.y - z.z) * 2; return new(s / 4, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s); }
        if (y.y > z.z) { float s = MathF.Sqrt(1 + y.y - x.x - z.z) * 2; return new((y.x + x.y) / s, s / 4, (z.y + y.z) / s, (z.x - x.z) / s); }
        { float s = MathF.Sqrt(1 + z.z - x.x - y.y) * 2; return new((z.x + x.z) / s, (z.y + y.z) / s, s / 4, (x.y - y.x) / s); }
    }
    public Vector3 eulerAngles {
        get {
            Vector3 right = this * Vector3.right, up = this * Vector3.up, fwd = this * Vector3.forward;
            float ex = MathF.Asin(Math.Clamp(-fwd.y, -1, 1)), ey = MathF.Atan2(fwd.x, fwd.z), ez = MathF.Atan2(right.y, up.y);
            static float Deg(float r) { float d = r * 180 / MathF.PI % 360; return d < 0 ? d + 360 : d; }
            return new(Deg(ex), Deg(ey), Deg(ez));
        }
    }
}

public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color cyan => new(0, 1, 1);
    public static Color green => new(0, 1, 0);
}

public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Bounds {
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 min => center - size * .5f;
    public Vector3 max => center + size * .5f;
}

public static class Mathf {
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Abs(float a) => MathF.Abs(a);
}

public static class Time {
    /// <summary>
    /// The stopwatch starts when this class is first used, so realtimeSinceStartup counts from that
    /// moment, unlike Unity, which counts from application start.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
}

public class Object {
    bool destroyed;
    public string name { get; set; } = "";
    static bool Alive(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object other && this == other;
    public override int GetHashCode() => base.GetHashCode();
    protected virtual void OnDestroy() { }
    /// <summary>
    /// Here destruction is immediate: the object compares equal to null and OnDestroy has run
    /// before Destroy returns. Unity delays actual destruction until after the current update loop.
    /// </summary>
    public static void Destroy(Object o) {
        if (!Alive(o)) return;
        o.destroyed = true;
        o.OnDestroy();
    }
}

public sealed class GameObject : Object {
    readonly List<Component> components = new();
    public int layer { get; set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public Transform transform { get; private set; }
    public GameObject(string name = "GameObject") { this.name = name; transform = Attach(new Transform()); }
    T Attach<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }
    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component, new() {
        var c = new T();
        // A RectTransform takes the place of the plain Transform, as in the engine.
        if (c is Transform t) { t.Adopt(transform); components.Remove(transform); transform = t; }
        return Attach(c);
    }
    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c != null);
    /// <summary>
    /// Active objects only, this one first, then its children depth first.
    /// </summary>
    public T[] GetComponentsInChildren<T>() where T : Component {
        var found = new List<T>();
        void Walk(GameObject g) {
            if (!g.activeSelf) return;
            found.AddRange(g.components.OfType<T>().Where(c => c != null));
            foreach (var child in g.transform.children.ToArray()) Walk(child.gameObject);
        }
        Walk(this);
        return found.ToArray();
    }
    protected override void OnDestroy() {
        foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
        foreach (var c in components) Destroy(c);
        transform.SetParent(null, false);
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
}

public class Transform : Component {
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    internal void Adopt(Transform old) {
        localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
        if (old.parent != null) { SetParent(old.parent, false); old.SetParent(null, false); }
        foreach (var child in old.children.ToArray()) { child.parent = this; children.Add(child); }
        old.children.Clear();
    }
    public void SetParent(Transform value, bool worldPositionStays) {
        Vector3 p = position; Quaternion r = rotation;
        parent?.children.Remove(this);
        parent = value;
        parent?.children.Add(this);
        if (worldPositionStays) { position = p; rotation = r; }
    }
    public Vector3 position {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }
    public Quaternion rotation {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 TransformPoint(Vector3 p) {
        var inParent = localRotation * Vector3.Scale(localScale, p) + localPosition;
        return parent == null ? inParent : parent.TransformPoint(inParent);
    }
    public Vector3 InverseTransformPoint(Vector3 p) {
        var inParent = parent == null ? p : parent.InverseTransformPoint(p);
        var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
        return new(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
    }
    public bool IsChildOf(Transform t) {
        for (var at = this; at != null; at = at.parent) if (at == t) return true;
        return false;
    }
}

public class Behaviour : Component {
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public class Renderer : Component {
    public bool enabled { get; set; } = true;
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer {
    public Mesh sharedMesh { get; set; }
}

public class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
}

public class Mesh : Object {
    public Bounds bounds { get; set; }
}

public class Rigidbody : Component {
    public bool useGravity { get; set; } = true;
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public class Canvas : Behaviour {
    public RenderMode renderMode { get; set; }
}

public enum StereoTargetEyeMask { None, Left, Right, Both }
public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
public enum RenderTextureFormat { ARGB32 }
public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum SpriteMeshType { FullRect, Tight }

public class Camera : Behaviour {
    internal static readonly List<Camera> all = new();
    public Camera() { all.Add(this); }
    public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
    public float fieldOfView { get; set; } = 60;
    public float nearClipPlane { get; set; } = .3f;
    public float farClipPlane { get; set; } = 1000;
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public bool allowHDR { get; set; }
    public bool allowMSAA { get; set; }
    public float aspect { get; set; } = 1;
    public Color backgroundColor { get; set; } = new(.19f, .3f, .47f, 0);
    public RenderTexture targetTexture { get; set; }
    protected override void OnDestroy() => all.Remove(this);
    /// <summary>
    /// The plain renderer: each enabled camera on an active object fills its target with its clear
    /// colour.
    /// </summary>
    public static void RenderAll() {
        // No geometry is drawn, and clearFlags, cullingMask and the camera's transform are
        // ignored. Unity renders the scene the camera sees.
        foreach (var c in all.ToArray())
            if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.targetTexture != null) Array.Fill(c.targetTexture.pixels, c.backgroundColor);
    }
}

public class Texture : Object {
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; }
    public TextureWrapMode wrapMode { get; set; }
    internal Color[] pixels = Array.Empty<Color>();
}

public class RenderTexture : Texture {
    public static RenderTexture active { get; set; }
    /// <summary>
    /// depth and format are ignored, and the pixels exist only after Create. Unity sets up the
    /// buffer with both arguments.
    /// </summary>
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
    public bool Create() { pixels = new Color[width * height]; return true; }
    public void Release() => pixels = Array.Empty<Color>();
}

public class Texture2D : Texture {
    /// <summary>
    /// format and mipChain are ignored in this stub, unlike Unity.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
    internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
    public Color[] GetPixels() => (Color[])pixels.Clone();
    /// <summary>
    /// This is empty because pixels are only ever kept in memory here. Unity's Apply uploads the
    /// changed pixels to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    /// <summary>
    /// Copies the rectangle of RenderTexture.active to (destX, destY); rows count from the bottom.
    /// </summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) {
        // With no active render texture this stub throws, whereas Unity then reads from the
        // screen.
        var from = RenderTexture.active ?? throw new InvalidOperationException("No active render texture.");
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++) {
                int sx = (int)source.x + x, sy = (int)source.y + y, tx = destX + x, ty = destY + y;
                if (sx < from.width && sy < from.height && tx < width && ty < height) pixels[ty * width + tx] = from.pixels[sy * from.width + sx];
            }
    }
}

public class Sprite : Object {
    public Texture2D texture { get; private set; }
    /// <summary>
    /// Only the texture is kept; rect, pivot, pixelsPerUnit, border and the other arguments are
    /// ignored, unlike Unity.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => new() { texture = texture };
}

public static class ImageConversion {
    static byte Channel(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255), 0, 255);
    public static byte[] EncodeToJPG(Texture2D tex, int quality) {
        // JPEG rows run top down, the texture's bottom up.
        var data = new byte[tex.width * tex.height * 3];
        for (int y = 0; y < tex.height; y++)
            for (int x = 0; x < tex.width; x++) {
                var c = tex.pixels[(tex.height - 1 - y) * tex.width + x]; int o = (y * tex.width + x) * 3;
                data[o] = Channel(c.r); data[o + 1] = Channel(c.g); data[o + 2] = Channel(c.b);
            }
        using var stream = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WriteJpg(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
        return stream.ToArray();
    }
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) {
        StbImageSharp.ImageResult image;
        try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); } catch (Exception) { return false; }
        tex.Resize(image.Width, image.Height);
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++) {
                int o = (y * image.Width + x) * 4;
                tex.pixels[(image.Height - 1 - y) * image.Width + x] = new(image.Data[o] / 255f, image.Data[o + 1] / 255f, image.Data[o + 2] / 255f, image.Data[o + 3] / 255f);
            }
        return true;
    }
}

public sealed class WaitForEndOfFrame { }
