// Stand-in for the Unity engine (UnityEngine), written for this project so the plug-in can run
// without Unity: objects, components and their messages, the frame loop the host drives, transforms,
// maths computed for real, meshes and lines kept as data, and the physics queries the code makes (no
// renderer and no physics engine). Only the members that src/, the example host and the tests call.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // The host's handle on this stand-in engine: it runs one frame per call and can clear the world.
    // Unity itself has no such class; its own player loop is what calls the messages.
    public static class Engine
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_toDestroy = new List<Object>();
        private static int s_created;

        internal static IEnumerable<GameObject> Objects => s_objects;

        internal static void Add(GameObject go)
        {
            s_objects.Add(go);
        }

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviour.m_order = behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            behaviour.m_serial = s_created++;
            s_behaviours.Add(behaviour);
        }

        internal static void Defer(Object obj)
        {
            if (!s_toDestroy.Contains(obj))
            {
                s_toDestroy.Add(obj);
            }
        }

        // One frame: time moves on by one fixed step, then every live component gets its messages in
        // execution order, and what was destroyed during the frame goes at its end.
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.time += Time.fixedDeltaTime;
            // deltaTime is always the fixed step here, and FixedUpdate runs exactly once a frame,
            // unlike Unity, where deltaTime in Update is the measured frame time and FixedUpdate
            // may run zero or several times in one frame.
            Time.deltaTime = Time.fixedDeltaTime;
            var frame = new List<MonoBehaviour>(s_behaviours);
            // A stable sort, so components with the same order keep the order they were made in.
            frame.Sort((a, b) => a.m_order != b.m_order ? a.m_order.CompareTo(b.m_order) : a.m_serial.CompareTo(b.m_serial));
            foreach (MonoBehaviour b in frame)
            {
                if (b.Runs && !b.m_started)
                {
                    b.m_started = true;
                    b.Send("Start");
                }
            }
            // Only Awake, Start, FixedUpdate, Update, LateUpdate and OnDestroy are ever sent.
            // Unity also sends OnEnable, OnDisable and other messages. Here enabled is a plain
            // field, so turning a component off or on sends nothing, whereas in Unity it calls
            // OnDisable or OnEnable.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour b in frame)
                {
                    if (b.Runs && b.m_started)
                    {
                        b.Send(message);
                    }
                }
            }
            Flush();
        }

        // Destroys every object now, as a scene being unloaded does, and forgets what physics remembered.
        public static void DestroyAll()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.transform.parent is null)
                {
                    Defer(go);
                }
            }
            Flush();
            Physics.s_ignored.Clear();
        }

        private static void Flush()
        {
            // Destroying may destroy more (an OnDestroy can call Destroy), so this runs until nothing is left.
            while (s_toDestroy.Count > 0)
            {
                Object obj = s_toDestroy[0];
                s_toDestroy.RemoveAt(0);
                if (obj.m_destroyed)
                {
                    continue;
                }
                if (obj is GameObject go)
                {
                    var tree = new List<GameObject>();
                    Collect(go, tree);
                    // As in the engine, OnDestroy runs while the objects are still whole; only then are they gone.
                    foreach (GameObject g in tree)
                    {
                        g.m_components.ToList().ForEach(SendDestroy);
                    }
                    foreach (GameObject g in tree)
                    {
                        g.m_destroyed = true;
                        g.m_components.ForEach(c => c.m_destroyed = true);
                        s_objects.Remove(g);
                    }
                    go.transform.SetParent(null, true);
                }
                else if (obj is Component c)
                {
                    SendDestroy(c);
                    c.m_destroyed = true;
                    c.gameObject.m_components.Remove(c);
                }
                else
                {
                    obj.m_destroyed = true;
                }
            }
        }

        private static void Collect(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.m_children)
            {
                Collect(child.gameObject, tree);
            }
        }

        private static void SendDestroy(Component c)
        {
            // Only a component that woke up is told it goes, and only once.
            if (c is MonoBehaviour b && s_behaviours.Remove(b) && b.m_awoken)
            {
                b.Send("OnDestroy");
            }
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float fixedDeltaTime = 0.02f;
        internal static int frameCount;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    // Marks a non-public field that a copy of the object takes along, as the engine's serializer does.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        // A destroyed object compares equal to null, as it does in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.m_destroyed;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (!(obj is null))
            {
                Engine.Defer(obj);
            }
        }

        // Nothing here loads scenes, so every object already lives across them.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // The original must be a GameObject, or this cast throws InvalidCastException. Unity
            // also accepts a component: it clones that component's whole GameObject and returns
            // the matching component on the copy.
            var source = (GameObject)(Object)original;
            return (T)(Object)Cloner.Clone(source, parent, source.transform.position, source.transform.rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)(Object)Cloner.Clone((GameObject)(Object)original, parent, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Objects)
            {
                if (go.activeInHierarchy)
                {
                    found.AddRange(go.m_components.OfType<T>());
                }
            }
            return found.ToArray();
        }
    }

    // Makes a copy of a whole hierarchy: each component a new instance of its type, taking the original's
    // serialized fields, with references inside the hierarchy pointed at the copy's own parts.
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.transform.SetPositionAndRotation(position, rotation);
            foreach (var pair in map)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, (Component)pair.Value, map);
                }
            }
            foreach (var pair in map)
            {
                if (pair.Key is GameObject from)
                {
                    ((GameObject)pair.Value).m_active = from.m_active;
                }
            }
            copy.WakeTree();
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<object, object> map)
        {
            // Every copy stays inactive until the whole hierarchy and its fields are in place, so that
            // no Awake sees a half-made copy.
            var copy = new GameObject(original.name) { layer = original.layer, m_active = false };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.m_components)
            {
                if (!(c is Transform))
                {
                    map[c] = copy.Attach(c.GetType(), false);
                }
            }
            foreach (Transform child in original.transform.m_children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField));
                    if (!serialized || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    object value = field.GetValue(from);
                    if (value != null && map.TryGetValue(value, out object inside))
                    {
                        value = inside;
                    }
                    else if (value is Array array)
                    {
                        value = array.Clone();
                    }
                    field.SetValue(to, value);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.Add(this);
            transform = (Transform)Attach(typeof(Transform), false);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)Attach(typeof(T), true);

        internal Component Attach(Type type, bool wake)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b)
            {
                Engine.Add(b);
                // Awake runs at once on an active object; on an inactive one it waits until it is activated.
                if (wake && activeInHierarchy)
                {
                    b.Wake();
                }
            }
            return c;
        }

        public void SetActive(bool value)
        {
            m_active = value;
            WakeTree();
        }

        // Wakes what has not woken yet, once its object is active in the hierarchy.
        internal void WakeTree()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour b && !b.m_awoken && !b.m_destroyed)
                {
                    b.Wake();
                }
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.WakeTree();
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_awoken;
        internal bool m_started;
        internal int m_order;
        internal int m_serial;

        internal bool Runs => m_awoken && !m_destroyed && enabled && gameObject.activeInHierarchy;

        internal void Wake()
        {
            m_awoken = true;
            Send("Awake");
        }

        // Calls a message by name, private or not, declared on the type or on a base of it.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                s_messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // As in the engine, a message that throws is reported and the loop goes on.
                Console.Error.WriteLine(GetType().Name + "." + message + " threw: " + e.InnerException);
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public Transform root => m_parent is null ? this : m_parent.root;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(position, rotation);
            }
            gameObject.WakeTree();
        }

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? localRotation : m_parent.rotation * localRotation;
            // Kept a unit quaternion, as the engine does, so small errors of turn after turn do not add up.
            set => localRotation = Quaternion.Normalize(m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent is null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var inverseScale = new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z);
                Matrix4x4 local = Matrix4x4.Scale(inverseScale) * Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) *
                    Matrix4x4.Translate(-localPosition);
                return m_parent is null ? local : local * m_parent.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Only a direct child whose name matches exactly is found. Unity's Find also takes a path
        /// such as "a/b" and walks down it.
        /// </summary>
        public Transform Find(string name) => m_children.Find(child => child.name == name);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.m_parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine
{
    // Rendering and assets are kept as data only: nothing is drawn, but what was set can be read back.
    public enum LineTextureMode
    {
        Stretch,
        Tile
    }

    public enum LineAlignment
    {
        View
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum HumanBodyBones
    {
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField]
        private Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace = true;
        public LineTextureMode textureMode;
        public Vector2 textureScale = Vector2.one;
        public float widthMultiplier = 1f;
        public int numCapVertices;
        public int numCornerVertices;
        public LineAlignment alignment;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }

        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> m_vertices = new List<Vector3>();

        public Color[] colors;
        public Bounds bounds;

        public void SetVertices(List<Vector3> vertices)
        {
            m_vertices.Clear();
            m_vertices.AddRange(vertices);
        }

        /// <summary>
        /// SetNormals, SetUVs, SetTriangles and RecalculateTangents keep nothing in this stub,
        /// unlike Unity, which stores that data on the mesh so it can be read back. Only the
        /// vertices are kept, and they are used for nothing but bounds.
        /// </summary>
        public void SetNormals(List<Vector3> normals)
        {
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
        }

        public void RecalculateBounds()
        {
            bounds = m_vertices.Count > 0 ? new Bounds(m_vertices[0], Vector3.zero) : new Bounds();
            foreach (Vector3 v in m_vertices)
            {
                bounds.Encapsulate(v);
            }
        }

        public void RecalculateTangents()
        {
        }
    }

    public sealed class Shader : Object
    {
        // Every shader name is found: the stand-in draws nothing, so any shader will do.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
        }
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// format and mipChain are ignored and no pixel storage is made. Unity uses both when it
        /// creates the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        // Takes the size from the PNG header; the pixels are not needed, as nothing is drawn.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG is recognised: any other data returns false and leaves the size unchanged.
            // Unity's LoadImage accepts JPG as well as PNG.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P')
            {
                return false;
            }
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect and pivot are dropped, unlike Unity, where the sprite keeps both and exposes them
        /// as properties.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public sealed class AudioSource : Behaviour
    {
        public bool loop;
        public float pitch = 1f;
        public float volume = 1f;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            // No sound plays. isPlaying stays true until Stop is called, whereas in Unity it turns
            // false once a non-looping clip ends.
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    // A body without a humanoid avatar: the arm bones are found by name instead.
    public sealed class Animator : Behaviour
    {
        public bool isHuman => false;

        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    // Physics: no simulation, only the state the code sets and the queries it makes.
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotation = 112
    }

    public enum RigidbodyInterpolation
    {
        None
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public abstract Bounds bounds { get; }

        // The world box around a local box, through every corner, so a turned collider is covered.
        protected Bounds WorldBox(Vector3 center, Vector3 extents)
        {
            var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                var sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                box.Encapsulate(transform.TransformPoint(center + Vector3.Scale(extents, sign)));
            }
            return box;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => WorldBox(center, size * 0.5f);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        public override Bounds bounds => WorldBox(center, new Vector3(radius, Mathf.Max(radius, height * 0.5f), radius));
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class LayerMask
    {
        // One fixed table of the layers the code names.
        private static readonly string[] s_layers = new string[32];

        static LayerMask()
        {
            s_layers[0] = "Default";
            s_layers[9] = "character";
            s_layers[10] = "piece";
            s_layers[11] = "terrain";
            s_layers[15] = "static_solid";
            s_layers[20] = "Default_small";
            s_layers[28] = "vehicle";
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        internal static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                s_ignored.Add((collider1, collider2));
            }
            else
            {
                s_ignored.Remove((collider1, collider2));
            }
        }

        // Sweeps a sphere along a ray against the solid colliders of active objects on the masked layers:
        // each collider's box grown by the radius is tested against the ray, and the nearest hit wins. As
        // in the engine, a collider the sphere already touches where it starts is not hit.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float nearest = float.MaxValue;
            foreach (GameObject go in Engine.Objects)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }
                foreach (Collider collider in go.m_components.OfType<Collider>())
                {
                    // Trigger colliders are always skipped, whatever queryTriggerInteraction says.
                    // In Unity, QueryTriggerInteraction.Collide would let the cast hit triggers.
                    if (!collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }
                    Bounds box = collider.bounds;
                    var grow = new Vector3(radius, radius, radius);
                    if (RayHitsBox(origin, direction, box.min - grow, box.max + grow, out float distance) &&
                        distance > 0f && distance <= maxDistance && distance < nearest)
                    {
                        nearest = distance;
                        // Only the collider is filled in. Unity's RaycastHit also carries the hit
                        // point, normal, distance and other data, which stay at their defaults
                        // here.
                        hitInfo = new RaycastHit { collider = collider };
                    }
                }
            }
            return hitInfo.collider != null;
        }

        private static bool RayHitsBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float distance)
        {
            float near = 0f;
            float far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] lo = { min.x, min.y, min.z };
            float[] hi = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis];
                float t2 = (hi[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far;
        }
    }
}
namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        // As in the engine, a vector too short to have a direction normalises to zero.
        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        // Equality is approximate, as the engine's is: two points closer than 1e-5 are the same point.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = planeNormal.sqrMagnitude;
            if (sqr < 1e-12f)
            {
                return vector;
            }
            return vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        internal static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15f)
            {
                return 0f;
            }
            return MathF.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // The angle from one vector to another, signed by the turn's sense about the axis.
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float angle = Angle(from, to);
            return Dot(axis, Cross(from, to)) < 0f ? -angle : angle;
        }

        public override string ToString() => ToString("F2");

        public string ToString(string format) =>
            "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " +
            y.ToString(format, CultureInfo.InvariantCulture) + ", " +
            z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + 2w(u × v) + 2u × (u × v), with u the vector part of the unit quaternion.
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        internal static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude < 1e-12f)
            {
                return identity;
            }
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = MathF.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
        }

        // The engine turns about Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-12f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1e-12f)
            {
                // Looking straight along the up vector: any right-angle axis will do.
                return FromToRotation(Vector3.forward, f);
            }
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized;
            Vector3 b = to.normalized;
            float dot = Vector3.Dot(a, b);
            if (dot > 0.999999f)
            {
                return identity;
            }
            if (dot < -0.999999f)
            {
                // Opposite vectors: half a turn about any axis at right angles to them.
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f)
                {
                    axis = Vector3.Cross(Vector3.up, a);
                }
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + dot));
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Mathf.Min(MathF.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        internal static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = Dot(a, b);
            if (dot < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            if (dot > 0.9995f)
            {
                return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t,
                    a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
            }
            float theta = MathF.Acos(dot);
            float sa = MathF.Sin((1f - t) * theta) / MathF.Sin(theta);
            float sb = MathF.Sin(t * theta) / MathF.Sin(theta);
            return new Quaternion(a.x * sa + b.x * sb, a.y * sa + b.y * sb, a.z * sa + b.z * sb, a.w * sa + b.w * sb);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0f ? to : Slerp(from, to, Mathf.Min(1f, maxDegreesDelta / angle));
        }

        internal static Quaternion Normalize(Quaternion q)
        {
            float length = MathF.Sqrt(Dot(q, q));
            return length < 1e-12f ? identity : new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        // The rotation whose matrix has these unit axes as its columns.
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return Normalize(new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s));
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return Normalize(new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s));
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return Normalize(new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s));
            }
            float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return Normalize(new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t));
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Acos(float f) => MathF.Acos(f);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    // A 4×4 matrix, row-major in m: enough for the transforms' own matrices and points through them.
    public struct Matrix4x4
    {
        private readonly float[] m;

        private Matrix4x4(float[] values)
        {
            m = values;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a.m[row * 4 + k] * b.m[k * 4 + col];
                    }
                    r[row * 4 + col] = sum;
                }
            }
            return new Matrix4x4(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
            m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
            m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);

        internal static Matrix4x4 Translate(Vector3 v) =>
            new Matrix4x4(new float[] { 1, 0, 0, v.x, 0, 1, 0, v.y, 0, 0, 1, v.z, 0, 0, 0, 1 });

        internal static Matrix4x4 Scale(Vector3 v) =>
            new Matrix4x4(new float[] { v.x, 0, 0, 0, 0, v.y, 0, 0, 0, 0, v.z, 0, 0, 0, 0, 1 });

        internal static Matrix4x4 Rotate(Quaternion q)
        {
            Vector3 r = q * Vector3.right;
            Vector3 u = q * Vector3.up;
            Vector3 f = q * Vector3.forward;
            return new Matrix4x4(new float[] { r.x, u.x, f.x, 0, r.y, u.y, f.y, 0, r.z, u.z, f.z, 0, 0, 0, 0, 1 });
        }

        internal static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            Translate(position) * Rotate(rotation) * Scale(scale);
    }

    public struct Bounds
    {
        private Vector3 m_center;
        private Vector3 m_extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_center = center;
            m_extents = size * 0.5f;
        }

        public Vector3 center => m_center;
        public Vector3 extents => m_extents;
        public Vector3 size => m_extents * 2f;
        public Vector3 min => m_center - m_extents;
        public Vector3 max => m_center + m_extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            lo = new Vector3(Mathf.Min(lo.x, point.x), Mathf.Min(lo.y, point.y), Mathf.Min(lo.z, point.z));
            hi = new Vector3(Mathf.Max(hi.x, point.x), Mathf.Max(hi.y, point.y), Mathf.Max(hi.z, point.z));
            m_center = (lo + hi) * 0.5f;
            m_extents = (hi - lo) * 0.5f;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
