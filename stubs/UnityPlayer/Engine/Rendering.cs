// Stand-in for Unity's audio, camera, mesh and material types, GL and UnityEngine.Rendering: plain
// holders that accept the calls the game makes. There is no sound device and no renderer, and
// SystemInfo.graphicsDeviceType is Null, so the game keeps its off-screen 3D dice path switched off.

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };

        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; }
        public float dopplerLevel { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { }
    }

    public sealed class AudioListener : Behaviour { }

    public enum CameraClearFlags { SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool orthographic { get; set; }
        public float farClipPlane { get; set; }
        public float nearClipPlane { get; set; }
        public float orthographicSize { get; set; }
        public int cullingMask { get; set; }

        public void Render() { }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int subMeshCount => 1;
        public int[] GetTriangles(int submesh) => new int[0];
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; }
        public Material[] sharedMaterials { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object { }

    public class Material : Object
    {
        public Material(Shader shader) { }
        public Color color { get; set; }
    }

    public static class GL
    {
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Viewport(Rect pixelRect) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }

    public enum ShadowCastingMode { Off = 0 }

    public static class SplashScreen
    {
        public static bool isFinished => true;
    }
}

// Namespaces the game's files import without using anything in them (an internal type makes the
// compiler emit each namespace).
namespace UnityEngine.SceneManagement { internal static class NamespaceMarker { } }
namespace UnityEngine.UI { internal static class NamespaceMarker { } }
namespace TMPro { internal static class NamespaceMarker { } }
