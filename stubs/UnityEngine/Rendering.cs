/*
 * Plain stand-in for the Unity engine's rendering types (Renderer, Material, Shader, textures,
 * meshes, LineRenderer, ParticleSystem, AnimationCurve), written from the mod's calls. They hold
 * state and draw nothing; renderer.material returns the material assigned, no copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                shaders[name] = shader;
            }
            return shader;
        }
    }

    public class Texture : Object
    {
        public int width;
        public int height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        RGB24 = 3,
        ARGB32 = 5
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = Enumerable.Repeat(Color.white, Math.Max(1, width * height)).ToArray();
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height)
        {
        }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4);

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void Apply()
        {
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;
        public Texture mainTexture;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            foreach (var pair in source.colors)
            {
                colors[pair.Key] = pair.Value;
            }
            foreach (var pair in source.floats)
            {
                floats[pair.Key] = pair.Value;
            }
            keywords.UnionWith(source.keywords);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string propertyName, Color value) => colors[propertyName] = value;
        public Color GetColor(string propertyName) => colors.TryGetValue(propertyName, out Color c) ? c : Color.white;
        public void SetFloat(string propertyName, float value) => floats[propertyName] = value;
        public float GetFloat(string propertyName) => floats.TryGetValue(propertyName, out float f) ? f : 0f;
        public void SetInt(string propertyName, int value) => floats[propertyName] = value;
        public bool HasProperty(string propertyName) => propertyName == "_Color" || colors.ContainsKey(propertyName) || floats.ContainsKey(propertyName);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] assigned = new Material[0];
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;

        public Material material
        {
            get => assigned.Length > 0 ? assigned[0] : null;
            set => assigned = value is null ? new Material[0] : new[] { value }.Concat(assigned.Skip(1)).ToArray();
        }

        public Material sharedMaterial
        {
            get => material;
            set => material = value;
        }

        public Material[] materials
        {
            get => (Material[])assigned.Clone();
            set => assigned = value is null ? new Material[0] : (Material[])value.Clone();
        }

        public Material[] sharedMaterials
        {
            get => materials;
            set => materials = value;
        }

        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public float startWidth = 1f;
        public float endWidth = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public bool useWorldSpace = true;
        public bool loop;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];

        public void SetPositions(Vector3[] positions) => points = (Vector3[])positions.Clone();

        public float widthMultiplier
        {
            get => startWidth;
            set
            {
                startWidth = value;
                endWidth = value;
            }
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public class ParticleSystem : Component
    {
        private bool playing = true;
        private int particles;
        private bool emissionEnabled = true;

        /// <summary>A handle that reads and writes through to its particle system, as the engine's module structs do.</summary>
        public struct EmissionModule
        {
            internal ParticleSystem System;

            public bool enabled
            {
                get => System != null && System.emissionEnabled;
                set
                {
                    if (System != null)
                    {
                        System.emissionEnabled = value;
                    }
                }
            }
        }

        public EmissionModule emission => new EmissionModule { System = this };

        public bool isPlaying => playing;
        public bool isStopped => !playing;
        public int particleCount => particles;

        /// <summary>Stand-in state: the host sets how many particles are alive.</summary>
        public void Emit(int count)
        {
            particles += count;
        }

        public void Play() => Play(true);

        public void Play(bool withChildren) => playing = true;

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                particles = 0;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren) => particles = 0;

        public void Pause() => playing = false;
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private List<Keyframe> keyList = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => keyList.ToArray();
            set => keyList = value.OrderBy(k => k.time).ToList();
        }

        public int length => keyList.Count;

        public Keyframe this[int index] => keyList[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            keyList.RemoveAll(k => k.time == key.time);
            keyList.Add(key);
            keyList = keyList.OrderBy(k => k.time).ToList();
            return keyList.IndexOf(key);
        }

        /// <summary>Linear interpolation between the keys, clamped to the first and last value.</summary>
        public float Evaluate(float time)
        {
            if (keyList.Count == 0)
            {
                return 0f;
            }
            if (time <= keyList[0].time)
            {
                return keyList[0].value;
            }
            for (int i = 1; i < keyList.Count; i++)
            {
                if (time <= keyList[i].time)
                {
                    Keyframe a = keyList[i - 1];
                    Keyframe b = keyList[i];
                    float t = (time - a.time) / (b.time - a.time);
                    return a.value + (b.value - a.value) * t;
                }
            }
            return keyList[keyList.Count - 1].value;
        }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float pitch = 1f;
        public bool isPlaying;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectOfType<Camera>();
        public float fieldOfView = 60f;
    }
}
