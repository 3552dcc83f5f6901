// Stand-in for the Unity engine: only the members Pelmelix calls, plus the host's frame call
// (Time.RunFrame). It keeps a real object hierarchy, sends MonoBehaviour messages and decodes
// images, but renders nothing: members whose only effect is on screen just hold their values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

#pragma warning disable CS0660, CS0661 // Equality stays by reference; == only adds the destroyed-equals-null rule.
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = left is null || left.destroyed, rightNull = right is null || right.destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        /// <summary>
        /// In this stub the target is released at once, with OnDisable and OnDestroy sent inside
        /// this call, unlike Unity, which delays destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target != null) target.Release();
        }

        internal virtual void Release()
        {
            destroyed = true;
        }

        // Like the engine's default, only objects active in the hierarchy are found.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Component
        {
            return GameObject.Live.Where(item => item.activeInHierarchy).SelectMany(item => item.Components.OfType<T>()).ToArray();
        }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform { get; }
        public SceneManagement.Scene scene => new SceneManagement.Scene(!destroyed);

        /// <summary>
        /// This stub only sets the flag and sends no OnEnable or OnDisable to the object's
        /// behaviours, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        // Awake then OnEnable, as the engine sends them to a component added to an active object.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Send("Awake");
                if (behaviour.Running) behaviour.Send("OnEnable");
            }
            return component;
        }

        internal override void Release()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Release();
            foreach (Component component in Components.ToArray()) component.Release();
            transform.SetParent(null, false);
            Live.Remove(this);
            base.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform level = transform; level is not null; level = level.parent)
            {
                T found = level.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        // The component's own object first, then its children depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            transform.Collect(found, includeInactive);
            return found.ToArray();
        }

        internal override void Release()
        {
            gameObject.Components.Remove(this);
            base.Release();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// This stub only matches direct children by exact name, unlike Unity, which also accepts a
        /// slash-separated path to deeper children.
        /// </summary>
        public Transform Find(string name) => Children.FirstOrDefault(child => child.name == name);

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform level = this; level is not null; level = level.parent)
                if (level == ancestor) return true;
            return false;
        }

        // Nothing has a world position here, so worldPositionStays changes nothing.
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = value;
            parent?.Children.Add(this);
        }

        internal void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.Components.OfType<T>());
            foreach (Transform child in Children) child.Collect(found, includeInactive);
        }
    }

    public class MonoBehaviour : Component
    {
        private bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (value == enabledSelf) return;
                enabledSelf = value;
                if (gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool Running => enabledSelf && !destroyed && gameObject.activeInHierarchy;

        // Messages are private methods found by name, as the engine finds them.
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal override void Release()
        {
            if (Running) Send("OnDisable");
            Send("OnDestroy");
            base.Release();
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];

        // Setting the vertices recalculates the bounds, as the engine does.
        public Vector3[] vertices
        {
            // This stub returns and stores the caller's array itself, unlike Unity, which copies
            // vertices in both directions, so editing the returned array changes the mesh here.
            get => positions;
            set
            {
                positions = value;
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public int vertexCount => positions.Length;
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            Vector3 min = positions.Length == 0 ? default : positions[0], max = min;
            foreach (Vector3 point in positions)
            {
                min = new Vector3(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
                max = new Vector3(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            }
            bounds = new Bounds
            {
                center = new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, (min.z + max.z) / 2f),
                extents = new Vector3((max.x - min.x) / 2f, (max.y - min.y) / 2f, (max.z - min.z) / 2f)
            };
        }

        /// <summary>
        /// This stub leaves tangents untouched, unlike Unity, which computes them from the normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
        }

        /// <summary>
        /// This stub does nothing, unlike Unity, which uploads the data and, when
        /// markNoLongerReadable is true, frees the CPU-side copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<Shader> Loaded = new List<Shader>();
        internal readonly HashSet<int> Properties;

        static Shader()
        {
            new Shader("Standard", "_Color", "_MainTex", "_EmissionColor", "_Metallic", "_Glossiness");
        }

        // The game stand-in makes its enemy shader through this.
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<int>(properties.Select(PropertyToID));
            Loaded.Add(this);
        }

        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the shader runs on the
        /// current hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name) => Loaded.FirstOrDefault(shader => shader.name == name);

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids.Add(name, id = Ids.Count + 1);
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<int, object> values;
        private readonly HashSet<string> keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<int, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(int id) => shader.Properties.Contains(id);
        /// <summary>
        /// A property never set reads as 0 or a zero colour in this stub, unlike Unity, which gives
        /// the shader's default value.
        /// </summary>
        public float GetFloat(int id) => values.TryGetValue(id, out object value) ? (float)value : 0f;
        public Color GetColor(int id) => values.TryGetValue(id, out object value) ? (Color)value : default;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture2D value) => values[id] = value;
        public void SetTexture(string name, Texture2D value) => SetTexture(Shader.PropertyToID(name), value);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            try
            {
                // Only the width and height are kept and the pixels are discarded, unlike Unity,
                // which uploads them; markNonReadable is ignored.
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                texture.width = image.Width;
                texture.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

#pragma warning disable CS0660, CS0661
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color operator *(Color color, float factor) => new Color(color.r * factor, color.g * factor, color.b * factor, color.a * factor);
        public static Color operator +(Color left, Color right) => new Color(left.r + right.r, left.g + right.g, left.b + right.b, left.a + right.a);
        /// <summary>
        /// This stub compares exactly, unlike Unity, which treats colours within a small tolerance
        /// as equal.
        /// </summary>
        public static bool operator ==(Color left, Color right) => left.r == right.r && left.g == right.g && left.b == right.b && left.a == right.a;
        public static bool operator !=(Color left, Color right) => !(left == right);
    }
#pragma warning restore CS0660, CS0661

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };

        // Degrees between two rotations; q and -q are the same rotation.
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return 2f * MathF.Acos(dot) * 180f / MathF.PI;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        // Host side: one frame of the player loop. The clock moves first, then every active,
        // enabled behaviour gets Update, then every one gets LateUpdate.
        public static void RunFrame(float seconds)
        {
            unscaledTime += seconds;
            // No Start, FixedUpdate or other player-loop message is ever sent here, unlike Unity.
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                    if (behaviour.Running) behaviour.Send(message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        public bool IsValid() => valid;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}
