// Stand-in for the engine (UnityEngine): a plain scene graph with components, an animator without a state
// machine, ray casts against box colliders, CPU-side textures and the frame loop. Nothing is rendered and no
// body is simulated; the host plays animator states and moves what the engine would.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _ids;
        private int _id = ++_ids;
        private string _name = "";
        internal bool Dead;
        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        private static bool Null(Object o) => o is null || o.Dead;
        public static bool operator ==(Object a, Object b) => Null(a) ? Null(b) : !Null(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Null(this);
        public override int GetHashCode() => _id;
        // Destruction here is immediate, not at the end of the frame.
        public static void Destroy(Object o) { if (!Null(o)) o.Kill(); }
        internal virtual void Kill() => Dead = true;
        /// <summary>
        /// Instantiating a component here makes a loose copy whose gameObject is still the
        /// original's and which no object lists, where Unity clones the whole game object and
        /// returns the matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);
        internal virtual Object Copy(Transform parent) { var o = (Object)MemberwiseClone(); o._id = ++_ids; return o; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Comps = new();
        private bool _active = true;
        public readonly Transform transform;

        public GameObject(string name) { this.name = name; transform = new Transform(); Attach(transform); Live.Add(this); }
        private void Attach(Component c) { c.gameObject = this; Comps.Add(c); }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => _active = on;
        public Scene scene => new(!Dead);
        public T AddComponent<T>() where T : Component, new() { var c = new T(); Attach(c); return c; }
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            foreach (var k in transform.Kids.ToArray()) k.gameObject.Kill();
            transform.SetParent(null);
            foreach (var c in Comps) c.Dead = true;
            Live.Remove(this);
            Dead = true;
        }

        // Copies the hierarchy and its components; references between components are not remapped.
        internal override Object Copy(Transform parent)
        {
            var go = new GameObject(parent == null ? name + "(Clone)" : name) { _active = _active };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = transform.localPosition;
            go.transform.localRotation = transform.localRotation;
            go.transform.localScale = transform.localScale;
            foreach (var c in Comps)
                if (c is not Transform && !c.Dead) go.Attach((Component)c.Copy(null));
            foreach (var k in transform.Kids) k.gameObject.Copy(go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() { foreach (var c in gameObject.Comps) if (c is T t && !c.Dead) return t; return default; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                foreach (var c in t.gameObject.Comps) if (c is T x && !c.Dead) list.Add(x);
                foreach (var k in t.Kids) Walk(k);
            }
            Walk(transform);
            return list.ToArray();
        }
        /// <summary>
        /// Inactive parents are searched too, where Unity's default skips components on inactive
        /// objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Kids = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.Kids.Remove(this);
            parent = p;
            p?.Kids.Add(this);
            // Only position and rotation are kept; Unity also adjusts scale, while here localScale
            // stays as it was.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public Transform root => parent == null ? this : parent.root;
        public int childCount => Kids.Count;
        public Transform GetChild(int i) => Kids[i];
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.Kids.FirstOrDefault(k => k.name == part); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent) if (t == p) return true; return false; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? q : parent.TransformPoint(q);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(localRotation) * ((parent == null ? p : parent.InverseTransformPoint(p)) - localPosition);
            return new(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float depth, fieldOfView = 60f;
        public bool useOcclusionCulling = true;
    }

    public sealed class AudioSource : Behaviour { public float pitch = 1f, volume = 1f; }

    public class Material : Object
    {
        public Texture mainTexture;
        /// <summary>
        /// Only the main texture is copied; Unity copies the shader and every property.
        /// </summary>
        public Material(Material source) { if (source != null) mainTexture = source.mainTexture; }
    }

    public class Renderer : Component
    {
        private bool _own;
        public Material sharedMaterial;
        // As in the engine, the first read gives this renderer a copy of its own.
        public Material material { get { if (!_own) { sharedMaterial = new Material(sharedMaterial); _own = true; } return sharedMaterial; } }
    }
    public sealed class MeshRenderer : Renderer { }

    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum HumanBodyBones { LeftIndexDistal, RightIndexDistal }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        internal Color32[] Pixels;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mip chain are ignored: pixels are always one Color32 each, held in memory, so
        /// Apply has nothing to upload.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat format, bool mipChain) { width = w; height = h; Pixels = new Color32[w * h]; }
        public void SetPixels32(Color32[] px) => Array.Copy(px, Pixels, Pixels.Length);
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is ignored, and no camera draws into these pixels; only GL.Clear
        /// writes them in this stub.
        /// </summary>
        public RenderTexture(int w, int h, int depth) { width = w; height = h; Pixels = new Color32[w * h]; }
        public static RenderTexture active;
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color c)
        {
            // With no active render texture nothing is cleared, where Unity would clear the
            // screen; the depth flag has no effect.
            if (clearColor && RenderTexture.active != null)
                Array.Fill(RenderTexture.active.Pixels, new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255)));
        }
    }

    public static class ImageConversion
    {
        // PNG with the bottom row last, as the texture shows.
        public static byte[] EncodeToPNG(this Texture2D t)
        {
            var raw = new MemoryStream();
            for (int y = t.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < t.width; x++) { var p = t.Pixels[y * t.width + x]; raw.Write(new[] { p.r, p.g, p.b, p.a }); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                png.Write(BigEndian((uint)data.Length)); png.Write(body);
                uint crc = ~0u;
                foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
                png.Write(BigEndian(~crc));
            }
            Chunk("IHDR", BigEndian((uint)t.width).Concat(BigEndian((uint)t.height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return png.ToArray();
        }
        private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }

    public struct AnimatorStateInfo
    {
        internal string Name;
        public float length, normalizedTime;
        public int fullPathHash, shortNameHash;
        public bool IsName(string n) => Name != null && Animator.StringToHash(n) is var h && (h == shortNameHash || h == fullPathHash);
    }

    // Parameters, layers and a current state per layer; the host plays the states a controller would.
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _p = new();
        internal readonly List<string> Layers = new() { "Base Layer" };
        internal readonly Dictionary<int, (int layer, string name, float len)> States = new();
        private readonly Dictionary<int, (string name, float len, float start)> _now = new();
        internal readonly Dictionary<HumanBodyBones, Transform> Bones = new();

        public bool GetBool(string n) => _p.TryGetValue(n, out var v) && (bool)v;
        /// <summary>
        /// Parameters need no declaring: setting an unknown name creates it, where Unity only
        /// warns, and reading a name as another type than it was set with throws an invalid cast.
        /// </summary>
        public void SetBool(string n, bool v) => _p[n] = v;
        public int GetInteger(string n) => _p.TryGetValue(n, out var v) ? (int)v : 0;
        public void SetInteger(string n, int v) => _p[n] = v;
        public float GetFloat(string n) => _p.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetFloat(string n, float v) => _p[n] = v;
        public int GetLayerIndex(string n) => Layers.IndexOf(n);
        public Transform GetBoneTransform(HumanBodyBones b) => Bones.GetValueOrDefault(b);

        internal void AddState(int layer, string state, float length)
        {
            States[StringToHash(state)] = (layer, state, length);
            States[StringToHash(Layers[layer] + "." + state)] = (layer, state, length);
        }
        public void Play(string state, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(state), layer, normalizedTime);
        public void Play(int hash, int layer, float normalizedTime)
        {
            // An unknown state does nothing. The layer argument is not used: a state plays on the
            // layer it was registered on, and a short name registered on two layers plays on the
            // later one.
            if (!States.TryGetValue(hash, out var s)) return;
            _now[s.layer] = (s.name, s.len, Time.time - normalizedTime * s.len);
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (!_now.TryGetValue(layer, out var s)) return default;
            return new AnimatorStateInfo { Name = s.name, length = s.len, normalizedTime = s.len > 0 ? (Time.time - s.start) / s.len : 1f,
                shortNameHash = StringToHash(s.name), fullPathHash = StringToHash(Layers[layer] + "." + s.name) };
        }
        /// <summary>
        /// A simple string hash whose values differ from Unity's, so only hashes made by this stub
        /// match each other.
        /// </summary>
        public static int StringToHash(string s) { int h = 17; foreach (char c in s) h = h * 31 + c; return h; }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Vector3 ClosestPoint(Vector3 p) => transform.position;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center;
            var h = size * 0.5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public Vector3 velocity, angularVelocity;
        public RigidbodyInterpolation interpolation;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves at once, where Unity applies the move in the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        // Enabled box colliders on active objects; a ray starting inside a box does not hit it.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            foreach (var go in GameObject.Live)
            {
                if (!go.activeInHierarchy) continue;
                foreach (var box in go.Comps.OfType<BoxCollider>())
                {
                    if (box.Dead || !box.enabled || (box.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                    var t = box.transform;
                    var o = t.InverseTransformPoint(origin) - box.center;
                    var d = t.InverseTransformPoint(origin + dir) - box.center - o;
                    float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                        float h = (i == 0 ? box.size.x : i == 1 ? box.size.y : box.size.z) * 0.5f;
                        if (MathF.Abs(di) < 1e-8f) { if (MathF.Abs(oi) > h) { far = -1f; break; } continue; }
                        float a = (-h - oi) / di, b = (h - oi) / di;
                        if (a > b) (a, b) = (b, a);
                        if (a > near) { near = a; axis = i; }
                        far = MathF.Min(far, b);
                    }
                    if (far < near || near < 0f || near > maxDistance) continue;
                    var n = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                    n = t.TransformDirection(n);
                    hits.Add(new RaycastHit { point = origin + dir * near, distance = near, collider = box, normal = Vector3.Dot(n, dir) > 0 ? -n : n });
                }
            }
            return hits.ToArray();
        }

        // Contacts are not simulated here, so there is nothing to ignore.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; } = 1f / 90f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class Resources
    {
        /// <summary>
        /// Only live game objects and their components are found, not assets such as materials or
        /// textures, which Unity also returns.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.Live.SelectMany(g => g.Comps.Cast<Object>().Prepend(g)).OfType<T>().Where(o => !o.Dead).ToArray();
    }

    // The frame loop: fixed steps, then Update and LateUpdate, with Time advanced.
    public static class Engine
    {
        public static event Action FixedUpdating, Updating, LateUpdating;
        private static float _fixedAt;

        public static void Frame(float dt = 1f / 90f)
        {
            Time.time += dt;
            Time.deltaTime = dt;
            for (; _fixedAt + Time.fixedDeltaTime <= Time.time; _fixedAt += Time.fixedDeltaTime) FixedUpdating?.Invoke();
            Updating?.Invoke();
            LateUpdating?.Invoke();
        }

        public static void Run(float seconds) { for (float t = 0; t < seconds; t += 1f / 90f) Frame(); }

        // Destroys every root, then tells those listening that the scene is gone.
        public static void UnloadScene()
        {
            foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects()) Object.Destroy(go);
            SceneManager.Unloaded(new Scene(true));
        }

        // A fresh process for the next run: no objects, no listeners, time back to zero.
        public static void Reset()
        {
            UnloadScene();
            FixedUpdating = Updating = LateUpdating = null;
            SceneManager.sceneUnloaded = null;
            Time.time = _fixedAt = 0f;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid) => _valid = valid;
        public bool IsValid() => _valid;
        public GameObject[] GetRootGameObjects() => GameObject.Live.Where(g => g.transform.parent == null).ToArray();
    }

    public static class SceneManager
    {
        public static Action<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => new(true);
        internal static void Unloaded(Scene s) => sceneUnloaded?.Invoke(s);
    }
}
