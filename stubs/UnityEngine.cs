// Stand-in for the Unity engine (UnityEngine.dll), which can't be had outside the game: a plain scene of
// GameObjects and components with a frame loop, bundles read from plain text, and only the members that
// the mod and its host call. It renders and plays nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;
        private static readonly List<KeyValuePair<float, Object>> pending = new List<KeyValuePair<float, Object>>();

        /// <summary>Clones a GameObject with its children and components, as scene objects.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only GameObjects can be cloned here, since any other Object fails the cast; Unity
            // clones any Object.
            return (T)(Object)((GameObject)(Object)original).Clone(null);
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            // Destroys at once, whereas Unity waits until the end of the current frame; no
            // OnDestroy is called, and a destroyed object doesn't compare equal to null as it does
            // in Unity.
            if (t <= 0f)
                obj.DestroyNow();
            else
                pending.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
        }

        internal virtual void DestroyNow() { destroyed = true; }

        internal static void DestroyDue()
        {
            foreach (var p in pending.Where(p => p.Key <= Time.time).ToList())
            {
                pending.Remove(p);
                p.Value.DestroyNow();
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal bool inScene;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            if (inScene)
                scene.Add(this);
        }

        public GameObject parent { get; private set; }

        public void SetParent(GameObject newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type) { return Attach(type, null); }

        /// <summary>Adds a new component of the type, with the public fields of an original if one is given.</summary>
        internal Component Attach(Type type, Component original)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            if (original != null)
            {
                // Only public fields are copied; Unity also copies private fields marked
                // SerializeField.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    f.SetValue(c, f.GetValue(original));
                original.CopyTo(c);
            }
            components.Add(c);
            if (inScene)
                c.Call("Awake");
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        /// <summary>
        /// includeInactive is ignored, as the stub has no active state.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>().Concat(children.SelectMany(c => c.GetComponentsInChildren<T>(true))).ToArray();
        }

        internal GameObject Clone(GameObject newParent)
        {
            var copy = new GameObject(newParent == null ? name + "(Clone)" : name);
            copy.SetParent(newParent);
            foreach (Component c in components)
                copy.Attach(c.GetType(), c);
            foreach (GameObject child in children)
                child.Clone(copy);
            return copy;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            scene.Remove(this);
            SetParent(null);
            foreach (GameObject child in children.ToList())
                child.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool started;

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (GameObject g = gameObject; g != null; g = g.parent)
                if (g.GetComponent<T>() != null)
                    return g.GetComponent<T>();
            return default(T);
        }

        internal virtual void CopyTo(Component copy) { }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.components.Remove(this);
        }

        /// <summary>Calls a message method such as Start or Update, private ones of base classes included.</summary>
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>
        /// The frame loop: advances time by the seconds given, runs Start once before a behaviour's first
        /// Update, then Update, on scene objects only, then carries out the delayed Destroy calls now due.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            time += seconds;
            List<MonoBehaviour> behaviours = GameObject.scene.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                if (!b.destroyed) b.Call("Start");
            }
            foreach (MonoBehaviour b in behaviours)
                if (!b.destroyed) b.Call("Update");
            Object.DestroyDue();
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static float Range(float minInclusive, float maxInclusive)
        {
            // NextDouble stays below 1, so this never returns maxInclusive, which Unity's float
            // Range can.
            return minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        }
    }

    public class Material : Object
    {
        private readonly string[] textureProperties;

        internal Material(string name, string[] textureProperties)
        {
            this.name = name;
            this.textureProperties = textureProperties;
        }

        /// <summary>
        /// Knows only texture properties; in Unity any shader property counts.
        /// </summary>
        public bool HasProperty(string property) { return textureProperties.Contains(property); }

        public string[] GetTexturePropertyNames() { return (string[])textureProperties.Clone(); }
    }

    public class Texture : Object { }

    public class Texture2D : Texture { }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void SetTexture(string name, Texture value) { textures[name] = value; }

        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture t) ? t : null; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private readonly Dictionary<int, Dictionary<string, Texture>> blocks = new Dictionary<int, Dictionary<string, Texture>>();

        /// <summary>Handed out as a copy; a change shows only once the whole list is set back.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.textures = blocks.TryGetValue(materialIndex, out var t) ? new Dictionary<string, Texture>(t) : new Dictionary<string, Texture>();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks[materialIndex] = new Dictionary<string, Texture>(properties.textures);
        }

        internal override void CopyTo(Component copy)
        {
            var r = (Renderer)copy;
            r.materials = sharedMaterials;
            foreach (var b in blocks)
                r.blocks[b.Key] = new Dictionary<string, Texture>(b.Value);
        }
    }

    public class SkinnedMeshRenderer : Renderer { }

    public class MeshRenderer : Renderer { }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        /// <summary>
        /// Ignored: nothing plays on Awake here, whereas Unity starts the clip when the source
        /// awakes if this is true.
        /// </summary>
        public bool playOnAwake = true;
        private float startedAt = float.NaN;

        public void Play() { startedAt = Time.time; }

        public bool isPlaying { get { return clip != null && Time.time < startedAt + clip.length; } }
    }

    public class AnimatorControllerParameter
    {
        public string name;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, int> integers = new Dictionary<string, int>();

        /// <summary>Set by the host here, where Unity takes them from the animator controller.</summary>
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];

        /// <summary>
        /// An unknown name gives 0 silently, where Unity also logs a warning.
        /// </summary>
        public int GetInteger(string name) { return integers.TryGetValue(name, out int v) ? v : 0; }

        public void SetInteger(string name, int value)
        {
            if (parameters.Any(p => p.name == name))
                integers[name] = value;
        }
    }

    /// <summary>
    /// A bundle in plain text, one asset a line, blank lines and lines starting with # passed over:
    ///   Renderer MODEL/CHILD TYPE MATERIAL:PROPERTY:PROPERTY ...  a renderer of TYPE on child CHILD of the model
    ///                                                            GameObject MODEL, made on its first line; each
    ///                                                            slot a material name and its texture properties
    ///   Material NAME PROPERTY ...                               a material and its texture properties
    ///   Texture2D NAME                                           a texture, with no pixels
    ///   AudioClip NAME SECONDS                                   a clip of that length, with no samples
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 0 || w[0].StartsWith("#"))
                        continue;
                    switch (w[0])
                    {
                        case "Renderer":
                            string[] path = w[1].Split('/');
                            GameObject model = bundle.LoadAsset<GameObject>(path[0]);
                            if (model == null)
                                bundle.assets.Add(model = new GameObject(path[0], false));
                            var child = new GameObject(path[1], false);
                            child.SetParent(model);
                            var renderer = (Renderer)child.AddComponent(typeof(Renderer).Assembly.GetType("UnityEngine." + w[2], true));
                            renderer.sharedMaterials = w.Skip(3).Select(s => s.Split(':')).Select(s => new Material(s[0], s.Skip(1).ToArray())).ToArray();
                            break;
                        case "Material":
                            bundle.assets.Add(new Material(w[1], w.Skip(2).ToArray()));
                            break;
                        case "Texture2D":
                            bundle.assets.Add(new Texture2D { name = w[1] });
                            break;
                        case "AudioClip":
                            bundle.assets.Add(new AudioClip { name = w[1], length = float.Parse(w[2], CultureInfo.InvariantCulture) });
                            break;
                        default:
                            throw new InvalidDataException("Unknown asset line: " + line);
                    }
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return assets.OfType<T>().FirstOrDefault(a => a.name == name);
        }
    }
}
