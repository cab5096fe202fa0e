/*
 * Plain stand-in for the Unity engine's rendering types (Renderer, Material, Shader, textures,
 * MeshRenderer, LineRenderer, ParticleSystem, AnimationCurve), written from the mod's calls. They hold
 * state and draw nothing; renderer.material returns the material assigned, no copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering classes as holders of state. Shader.Find caches shaders by name,
    /// and Material keeps colours in a dictionary keyed by property name. LineRenderer and
    /// ParticleSystem hold positions and counts that nothing draws or simulates.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader, which is created and cached on the first request. Unity returns
        /// null when no shader has that name.
        /// </summary>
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
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = Enumerable.Repeat(Color.white, Math.Max(1, width * height)).ToArray();
        }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4);

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// The body is empty because there is no GPU. In Unity this uploads the changed pixels.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            name = shader?.name ?? "";
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string propertyName, Color value) => colors[propertyName] = value;
        public Color GetColor(string propertyName) => colors.TryGetValue(propertyName, out Color c) ? c : Color.white;
        /// <summary>
        /// The answer comes from the names set on this material, plus _Color. Unity answers from
        /// the shader's property list.
        /// </summary>
        public bool HasProperty(string propertyName) => propertyName == "_Color" || colors.ContainsKey(propertyName);
    }

    public class Renderer : Component
    {
        private Material[] assigned = new Material[0];
        public bool enabled = true;

        public Material material
        {
            get => assigned.Length > 0 ? assigned[0] : null;
            set => assigned = value is null ? new Material[0] : new[] { value }.Concat(assigned.Skip(1)).ToArray();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public float startWidth = 1f;
        public float endWidth = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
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
        /// <summary>
        /// Only Emit raises this count and only Clear lowers it. In Unity, particles die when their
        /// lifetime ends and the count falls.
        /// </summary>
        public int particleCount => particles;

        /// <summary>Stand-in state: the host sets how many particles are alive.</summary>
        public void Emit(int count)
        {
            particles += count;
        }

        public void Play() => playing = true;

        public void Stop() => playing = false;

        public void Clear() => particles = 0;
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        private List<Keyframe> keyList = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            keyList = keys.OrderBy(k => k.time).ToList();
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

    public class AudioSource : Behaviour
    {
    }
}
