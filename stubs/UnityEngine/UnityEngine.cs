// Stand-in for the Unity engine (UnityEngine.dll): the members that the plug-in, the Valheim stand-in and the
// example call. Components wake when their GameObject is active, with no frame loop; textures are CPU pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public virtual string name { get; set; }

    /// <summary>
    /// Unity destroys the object at frame end; this stub removes nothing and sends OnDestroy only
    /// to woken components of a GameObject, ignoring any other argument.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject gameObject)
        {
            foreach (Component component in gameObject.GetComponentsInChildren<Component>(true).Where(c => c.woken))
                component.Send("OnDestroy");
        }
    }

    public static GameObject Instantiate(GameObject original)
    {
        Dictionary<Object, Object> copies = new();
        GameObject copy = original.Copy(copies);
        // Only public fields are remapped here; Unity also remaps serialized private fields.
        foreach (Component component in copies.Values.OfType<Component>())
            foreach (FieldInfo field in component.GetType().GetFields())
                if (field.GetValue(component) is Object value && copies.TryGetValue(value, out Object mapped))
                    field.SetValue(component, mapped);
        copy.name = original.name + "(Clone)";
        // The copy is always activated here, while Unity keeps the original's active state.
        copy.SetActive(true);
        return copy;
    }
}

public sealed class GameObject : Object
{
    private readonly List<Component> components = new();
    private bool active = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
    }

    public Transform transform { get; }

    private bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        active = value;
        if (activeInHierarchy)
            foreach (Component component in GetComponentsInChildren<Component>(false))
                component.Wake();
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T AddComponent<T>() where T : Component
    {
        T component = (T)Activator.CreateInstance(typeof(T), true);
        component.gameObject = this;
        components.Add(component);
        if (activeInHierarchy)
            component.Wake();
        return component;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) => !includeInactive && !active ? new T[0] : components.OfType<T>()
        .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    internal GameObject Copy(Dictionary<Object, Object> copies)
    {
        GameObject copy = new GameObject(name) { active = active };
        copies[this] = copy;
        copies[transform] = copy.transform;
        foreach (Component component in components.Where(c => !(c is Transform)))
        {
            Component clone = component.Clone();
            clone.woken = false;
            clone.gameObject = copy;
            copy.components.Add(clone);
            copies[component] = clone;
        }
        foreach (Transform child in transform.children)
            child.gameObject.Copy(copies).transform.SetParent(copy.transform);
        return copy;
    }
}

public class Component : Object
{
    internal bool woken;

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    internal Component Clone() => (Component)MemberwiseClone();

    internal void Wake()
    {
        if (woken)
            return;
        woken = true;
        // Start follows Awake at once here, and no OnEnable is sent; Unity runs Start just before
        // the object's first frame update.
        Send("Awake");
        Send("Start");
    }

    internal void Send(string message)
    {
        try
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
        catch (TargetInvocationException exception)
        {
            Debug.LogError(exception.InnerException);
        }
    }
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();

    public Transform parent { get; private set; }

    /// <summary>
    /// Matches direct children by exact name only; Unity's Find also takes slash-separated paths.
    /// </summary>
    public Transform Find(string n) => children.Find(child => child.name == n);

    public void SetParent(Transform p)
    {
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
    }
}

public class MonoBehaviour : Component
{
}

public sealed class Light : Component
{
    public Color color { get; set; }
}

public class Renderer : Component
{
    public Material sharedMaterial { get; set; }
}

public sealed class MeshRenderer : Renderer
{
}

public sealed class Shader : Object
{
    /// <summary>
    /// An unknown name still gives a new Shader here; Unity returns null.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
    private readonly Dictionary<string, object> properties = new();

    /// <summary>
    /// The shader is ignored, so HasProperty is false until a property is set, unlike Unity.
    /// </summary>
    public Material(Shader shader)
    {
    }

    public Material(Material source)
    {
        name = source.name;
        properties = new Dictionary<string, object>(source.properties);
    }

    public bool HasProperty(string name) => properties.ContainsKey(name);
    public Texture GetTexture(string name) => properties.TryGetValue(name, out object value) ? value as Texture : null;
    public void SetTexture(string name, Texture value) => properties[name] = value;
    public Color GetColor(string name) => properties.TryGetValue(name, out object value) ? (Color)value : default(Color);
    public void SetColor(string name, Color value) => properties[name] = value;
}

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat }
public enum FilterMode { Point }
public enum RenderTextureFormat { ARGB32 }
public enum RenderTextureReadWrite { Default, Linear }

public class Texture : Object
{
    internal Color[] pixels;

    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        this.width = width;
        this.height = height;
        pixels = new Color[width * height];
    }

    /// <summary>
    /// The rectangle and offsets are ignored; the whole active render texture is copied.
    /// </summary>
    public void ReadPixels(Rect source, int destX, int destY) => pixels = (Color[])RenderTexture.active.pixels.Clone();
    public Color[] GetPixels() => (Color[])pixels.Clone();
    public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

    /// <summary>
    /// Does nothing here; Unity uploads the pixels to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
        new RenderTexture { width = width, height = height, pixels = new Color[width * height] };

    public static void ReleaseTemporary(RenderTexture temp)
    {
    }
}

public static class Graphics
{
    public static void Blit(Texture source, RenderTexture dest) => dest.pixels = (Color[])source.pixels.Clone();
}

public static class GL
{
    public static bool sRGBWrite { get; set; }
}

public struct Rect
{
    /// <summary>
    /// The arguments are dropped; Unity's Rect keeps them.
    /// </summary>
    public Rect(float x, float y, float width, float height)
    {
    }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
}

public struct Color32
{
    public byte r, g, b, a;

    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c) => new Color32 { r = Byte(c.r), g = Byte(c.g), b = Byte(c.b), a = Byte(c.a) };
    private static byte Byte(float value) => (byte)Math.Round(Math.Min(Math.Max(value, 0f), 1f) * 255f);
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogError(object message) => Console.WriteLine(message);
}

public static class SystemInfo
{
    /// <summary>
    /// Settable and fixed at Vulkan here; Unity's is read-only and reports the running device.
    /// </summary>
    public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
}

public enum GradientMode { Blend, Fixed }

public struct GradientColorKey
{
    public Color color;
    public float time;
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;
}

public sealed class Gradient
{
    private GradientColorKey[] colors = new GradientColorKey[0];
    private GradientAlphaKey[] alphas = new GradientAlphaKey[0];

    public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();
    public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();
    public GradientMode mode { get; set; }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        colors = (GradientColorKey[])colorKeys.Clone();
        alphas = (GradientAlphaKey[])alphaKeys.Clone();
    }
}

public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }
public enum ParticleSystemCustomData { Custom1, Custom2 }
public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

public sealed class ParticleSystem : Component
{
    private MinMaxGradient startColor, trailColor, custom1, custom2;
    private ParticleSystemCustomDataMode mode1, mode2;
    private bool customEnabled, trailsEnabled;
    private Particle[] particles = new Particle[0];

    public MainModule main => new MainModule { system = this };
    public CustomDataModule customData => new CustomDataModule { system = this };
    public TrailModule trails => new TrailModule { system = this };
    public int particleCount => particles.Length;

    public int GetParticles(Particle[] buffer)
    {
        // A buffer shorter than particleCount makes CopyTo throw; Unity fills only as many as fit.
        particles.CopyTo(buffer, 0);
        return particles.Length;
    }

    public void SetParticles(Particle[] buffer, int size) => particles = buffer.Take(size).ToArray();

    public struct MainModule
    {
        internal ParticleSystem system;

        public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
    }

    public struct CustomDataModule
    {
        internal ParticleSystem system;

        public bool enabled { get => system.customEnabled; set => system.customEnabled = value; }

        public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => ModeOf(stream);
        public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => ModeOf(stream) = mode;
        public MinMaxGradient GetColor(ParticleSystemCustomData stream) => ColorOf(stream);
        public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => ColorOf(stream) = gradient;

        private ref ParticleSystemCustomDataMode ModeOf(ParticleSystemCustomData stream) =>
            ref stream == ParticleSystemCustomData.Custom1 ? ref system.mode1 : ref system.mode2;

        private ref MinMaxGradient ColorOf(ParticleSystemCustomData stream) =>
            ref stream == ParticleSystemCustomData.Custom1 ? ref system.custom1 : ref system.custom2;
    }

    public struct TrailModule
    {
        internal ParticleSystem system;

        public bool enabled { get => system.trailsEnabled; set => system.trailsEnabled = value; }
        public MinMaxGradient colorOverTrail { get => system.trailColor; set => system.trailColor = value; }
    }

    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode { get; set; }
        public Color color { get; set; }
        public Color colorMin { get; set; }
        public Color colorMax { get; set; }
        public Gradient gradient { get; set; }
        public Gradient gradientMin { get; set; }
        public Gradient gradientMax { get; set; }

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
    }

    public struct Particle
    {
        public Color32 startColor { get; set; }
    }
}
