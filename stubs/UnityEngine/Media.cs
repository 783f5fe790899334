// Stand-in for the Unity engine's rendering, animation, audio and event parts
// (UnityEngine.dll, UnityEngine.Audio, UnityEngine.Events, UnityEngine.Rendering): nothing is
// drawn or heard. Materials keep their properties, an Animator keeps its parameter values,
// an AudioSource plays its clip's samples in time with the frames and hands them to the
// OnAudioFilterRead of the scripts beside it, UnityEvent calls its listeners.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        /// <summary>
        /// Only listeners added through AddListener run, whereas Unity also calls the persistent
        /// listeners set up in the inspector, which this stub has no place for.
        /// </summary>
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        /// <summary>
        /// Any name yields a new Shader here, whereas Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
        public static Texture2D blackTexture { get; } = new Texture2D { name = "black" };
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }

        /// <summary>
        /// True only once the property has been set on this material, whereas Unity asks the
        /// material's shader.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : Color.black;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => values[id] = value;
        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        /// <summary>
        /// Always empty here, whereas Unity lists the shader's texture properties.
        /// </summary>
        public string[] GetTexturePropertyNames() => new string[0];
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }
    public class MeshRenderer : Renderer { }

    public class Light : Behaviour { }

    public class ParticleSystem : Component
    {
        internal bool playOnAwake = true;
        public MainModule main => new MainModule(this);
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        [NonSerialized] Dictionary<int, object> values;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;

        Dictionary<int, object> Values => values ?? (values = new Dictionary<int, object>());

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public void Rebind() => Values.Clear();
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Values[id] = value;
        public bool GetBool(string name) => Values.TryGetValue(StringToHash(name), out var v) && v is bool b && b;
        public void SetFloat(int id, float value) => Values[id] = value;
        /// <summary>
        /// The trigger stays true until it is set again or Rebind clears it, whereas Unity resets a
        /// trigger when a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => Values[StringToHash(name)] = true;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed here, whereas Unity reports the output device's actual rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public class AudioClip : Object
    {
        internal float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples * channels, Math.Min(source.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioLowPassFilter : Behaviour { }
    public class AudioHighPassFilter : Behaviour { }
    public class AudioReverbFilter : Behaviour { }
    public class AudioEchoFilter : Behaviour { }
    public class AudioDistortionFilter : Behaviour { }
    public class AudioChorusFilter : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public bool loop, mute, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] AnimationCurve rolloff;
        [NonSerialized] bool playing;
        [NonSerialized] double position;

        public bool isPlaying => playing;
        public float time
        {
            get => clip != null ? (float)(position / clip.frequency) : 0f;
            set => position = clip != null ? value * clip.frequency : 0;
        }

        public void Play() { position = 0; playing = clip != null; }
        public void Stop() => playing = false;
        /// <summary>
        /// One curve is kept whatever the type, so setting one type replaces the others, whereas
        /// Unity keeps a curve per type.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloff ?? new AnimationCurve();

        // The samples just played (first channel), scaled by the volume.
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            if (!playing || clip == null) return;
            int end = (int)position;
            for (int i = 0; i < samples.Length; i++)
            {
                int s = end - samples.Length + i;
                if (s >= 0 && s < clip.samples) samples[i] = clip.data[s * clip.channels + channel] * volume;
            }
        }

        // Plays every source for one frame: the samples go through the filter callbacks.
        internal static void Mix(float seconds)
        {
            foreach (var a in Loop.Behaviours.OfType<AudioSource>().Where(a => a.playing && a.enabled && a.gameObject.activeInHierarchy).ToList())
            {
                int from = (int)a.position;
                a.position += seconds * a.clip.frequency * a.pitch;
                int to = (int)Math.Min(a.position, a.clip.samples);
                if (to > from)
                {
                    var chunk = new float[(to - from) * a.clip.channels];
                    Array.Copy(a.clip.data, from * a.clip.channels, chunk, 0, chunk.Length);
                    // Changes the callbacks make to chunk are dropped here, whereas in Unity the
                    // filtered samples go on to the output.
                    foreach (var mb in a.gameObject.components.OfType<MonoBehaviour>().ToList())
                        if (mb.enabled) Loop.Call(mb, "OnAudioFilterRead", chunk, a.clip.channels);
                }
                if (a.position >= a.clip.samples)
                {
                    if (a.loop) a.position = 0;
                    else a.playing = false;
                }
            }
        }
    }
}
