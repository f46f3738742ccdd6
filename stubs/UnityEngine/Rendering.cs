// Stand-in for Unity's UnityEngine.Rendering namespace: the graphics device that SystemInfo names.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
