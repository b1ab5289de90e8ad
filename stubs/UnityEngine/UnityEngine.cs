// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.AI): a plain scene of
// game objects, the math types, and the few engine services that the project's scripts call. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        // components added while a scene loads: woken once every object of the scene exists
        internal static List<Component> loading;

        internal static void Send(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, args);
        }

        internal static void Wake(Component component)
        {
            if (loading != null) { loading.Add(component); return; }
            // Only Awake and OnEnable are ever sent here, so Start, Update and FixedUpdate never
            // run, unlike in Unity.
            Send(component, "Awake");
            Send(component, "OnEnable");
        }

        public static void Destroy(Object obj)
        {
            // Destruction is immediate here: a component leaves its object at once, and an object
            // is unlinked and its tree flagged. Unity destroys at the end of the frame and sends
            // OnDisable and OnDestroy.
            if (obj is Component component) { component.gameObject.components.Remove(component); return; }
            GameObject gameObject = (GameObject)obj;
            gameObject.transform.Unlink();
            foreach (GameObject g in gameObject.Tree(false)) g.destroyed = true;
        }

        public static T FindObjectOfType<T>() => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() =>
            SceneManager.roots.ToArray().SelectMany(g => g.Tree(true)).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copies = new Dictionary<object, object>();
            GameObject copy = Copy(original, null, copies);
            // the copies' public fields as the originals', references within the copied objects pointed at their copies
            var components = copies.Where(pair => pair.Key is Component && !(pair.Key is Transform)).ToArray();
            foreach (var pair in components)
                foreach (FieldInfo field in pair.Key.GetType().GetFields())
                {
                    object value = field.GetValue(pair.Key);
                    // Only public fields are copied, and a list or other reference outside the
                    // copied objects stays shared with the original, while Unity's Instantiate
                    // also copies serialized private fields and gives the clone its own lists.
                    field.SetValue(pair.Value, value != null && copies.TryGetValue(value, out object mapped) ? mapped : value);
                }
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var pair in components) Wake((Component)pair.Value);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent, Dictionary<object, object> copies)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            if (parent != null) copy.transform.SetParent(parent);
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
                copies[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType()));
            foreach (Transform child in original.transform.children)
                Copy(child.gameObject, copy.transform, copies);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            SceneManager.roots.Add(this);
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        // this object and everything under it; with activeOnly, inactive objects and their children are left out
        internal IEnumerable<GameObject> Tree(bool activeOnly)
        {
            if (activeOnly && !activeSelf) return Enumerable.Empty<GameObject>();
            return new[] { this }.Concat(transform.children.SelectMany(t => t.gameObject.Tree(activeOnly)));
        }

        public static GameObject Find(string name) =>
            SceneManager.roots.SelectMany(g => g.Tree(true)).FirstOrDefault(g => g.name == name);

        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Only the flag changes here, while Unity also sends OnEnable or OnDisable to the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// Inactive children are included here, while Unity's GetComponentsInChildren&lt;T&gt;()
        /// leaves them out unless includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => gameObject.Tree(false).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            // There is no scale here, so a position combines only the parent's position and
            // rotation, while Unity also applies localScale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * new Vector3(0, 0, 1);

        internal void Unlink()
        {
            if (parent == null) SceneManager.roots.Remove(gameObject); else parent.children.Remove(this);
        }

        // as in Unity, the object keeps its place in the world
        public void SetParent(Transform newParent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            Unlink();
            parent = newParent;
            if (parent == null) SceneManager.roots.Add(gameObject); else parent.children.Add(this);
            position = p;
            rotation = r;
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            rotation = Quaternion.Euler(-Mathf.Atan2(d.y, Mathf.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0);
        }
    }

    // fields x, y, z and static members only, so that JsonUtility writes {x, y, z}
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt(Dot(a - b, a - b));

        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = Mathf.Sqrt(Dot(from, from) * Dot(to, to));
            return lengths == 0 ? 0 : (float)Math.Acos(Math.Clamp(Dot(from, to) / lengths, -1, 1)) * Mathf.Rad2Deg;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Unity's order: about z, then x, then y
        public static Quaternion Euler(float x, float y, float z) => Axis(new Vector3(0, 1, 0), y) * Axis(new Vector3(1, 0, 0), x) * Axis(new Vector3(0, 0, 1), z);

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad / 2, s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)Math.PI / 180, Rad2Deg = 180 / (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Tan(float f) => (float)Math.Tan(f);
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();
        public static void InitState(int seed) => generator = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public bool Contains(Vector3 p) => Math.Abs(p.x - center.x) <= size.x / 2 && Math.Abs(p.y - center.y) <= size.y / 2 && Math.Abs(p.z - center.z) <= size.z / 2;
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal * (1 / Mathf.Sqrt(Vector3.Dot(inNormal, inNormal)));
            distance = -Vector3.Dot(normal, inPoint);
        }

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public static class GeometryUtility
    {
        // left, right, bottom, top, near, far; each normal points into the view
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.rotation * new Vector3(1, 0, 0), u = t.rotation * new Vector3(0, 1, 0);
            float h = Mathf.Tan(camera.fieldOfView / 2 * Mathf.Deg2Rad), w = h * camera.aspect;
            return new[] { new Plane(r + f * w, p), new Plane(f * w - r, p), new Plane(u + f * h, p), new Plane(f * h - u, p),
                           new Plane(f, p + f * camera.nearClipPlane), new Plane(f * -1, p + f * camera.farClipPlane) };
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// aspect stays 1 here, while a Unity camera takes it from the width over the height of
        /// what it renders to.
        /// </summary>
        public float fieldOfView = 60, aspect = 1, nearClipPlane = 0.3f, farClipPlane = 1000;
    }

    public class BoxCollider : Component
    {
        public Vector3 size = new Vector3(1, 1, 1);
    }

    public class Rigidbody : Component { }

    public static class Application
    {
        // read by the player's frame loop
        public static bool isQuitting;
        public static void Quit() => isQuitting = true;
    }

    // Unity's key codes are the characters' codes
    public enum KeyCode { A = 'a', D = 'd', S = 's', W = 'w' }

    public static class Input
    {
        // the key pressed this frame, set by the player's frame loop
        public static KeyCode? keyDown;
        public static bool GetKeyDown(KeyCode key) => keyDown == key;
    }

    public class Avatar : Object { }

    public class AnimationClip : Object { }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<string, AnimationClip> overrides = new Dictionary<string, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) => animationClips = controller.animationClips;

        public AnimationClip this[string name]
        {
            get => overrides.TryGetValue(name, out AnimationClip clip) ? clip : animationClips.FirstOrDefault(c => c.name == name);
            set => overrides[name] = value;
        }
    }

    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    public class Animator : Behaviour
    {
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        private readonly Dictionary<AvatarIKGoal, Vector3> ikPositions = new Dictionary<AvatarIKGoal, Vector3>();
        private readonly Dictionary<AvatarIKGoal, float> ikWeights = new Dictionary<AvatarIKGoal, float>();
        private Vector3 lookAtPosition;
        private float lookAtWeight;

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => ikPositions[goal] = goalPosition;
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => ikWeights[goal] = value;
        public Vector3 GetIKPosition(AvatarIKGoal goal) => ikPositions.TryGetValue(goal, out Vector3 p) ? p : transform.position;
        public void SetLookAtPosition(Vector3 lookAtPosition) => this.lookAtPosition = lookAtPosition;
        public void SetLookAtWeight(float weight) => lookAtWeight = weight;

        // one animation step: the IK pass of the object's scripts
        public void Update(float deltaTime)
        {
            // No clip is evaluated here, so no joint moves and the override clips set by
            // GesturePlayBack never change a pose. Only OnAnimatorIK is sent, with layer 0, and
            // the stored IK targets move nothing, whereas Unity plays the controller and then
            // applies IK.
            foreach (MonoBehaviour script in gameObject.components.OfType<MonoBehaviour>().ToArray()) Send(script, "OnAnimatorIK", 0);
        }
    }

    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public class HideInInspector : Attribute { }
    public class SpaceAttribute : Attribute { }

    public static class JsonUtility
    {
        // public fields, as Unity writes them
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions { IncludeFields = true });
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        // the build settings, and the player's callback that fills the scene of a build index
        public static List<string> buildScenes = new List<string>();
        public static Action<int> sceneBuilder;
        internal static readonly List<GameObject> roots = new List<GameObject>();
        private static int? pendingLoad;
        private static int activeScene;

        public static int sceneCountInBuildSettings => buildScenes.Count;
        public static void LoadSceneAsync(int sceneBuildIndex) => pendingLoad = sceneBuildIndex;
        public static Scene GetActiveScene() => new Scene { name = buildScenes[activeScene].Split('/').Last() };

        // before a frame: the old scene goes, the new one is built, then its scripts wake
        public static void LoadPending()
        {
            // The whole load runs at the start of the next Frame, and the old scene's objects are
            // destroyed at once, while Unity's asynchronous load can span frames. The index is not
            // checked against buildScenes, so any number reaches sceneBuilder, unlike Unity, which
            // rejects an index outside the build settings.
            if (pendingLoad == null) return;
            activeScene = pendingLoad.Value;
            pendingLoad = null;
            foreach (GameObject g in roots.ToArray()) Object.Destroy(g);
            Object.loading = new List<Component>();
            sceneBuilder(activeScene);
            List<Component> woken = Object.loading;
            Object.loading = null;
            woken.ForEach(Object.Wake);
        }
    }

    public static class SceneUtility
    {
        public static int GetBuildIndexByScenePath(string scenePath) => SceneManager.buildScenes.IndexOf(scenePath);
    }
}

namespace UnityEngine.AI
{
    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
    }
}
