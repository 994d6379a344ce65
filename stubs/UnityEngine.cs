// Stand-in for Unity (UnityEngine as the game's Il2Cpp interop exposes it): game objects and their
// components, rigid bodies moved by their velocity, axis-aligned box colliders that rays and spheres
// really hit, line renderers, scene loads, and the engine's frame that runs the behaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set
            {
                if (i == 0) x = value;
                else if (i == 1) y = value;
                else z = value;
            }
        }

        public float magnitude => MathF.Sqrt(Dot(this, this));

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    }

    [Flags]
    public enum HideFlags
    {
        DontSaveInEditor = 4,
        HideAndDontSave = 61
    }

    public enum ForceMode
    {
        Impulse
    }

    public class Object
    {
        // Every component of the loaded scenes and of the objects kept across loads.
        internal static readonly List<Component> Live = new();

        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal bool kept;
        public string name;
        public HideFlags hideFlags;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        internal GameObject Root => transform.parent == null ? this : transform.parent.gameObject.Root;

        // Components are made on the native side and reached through their IntPtr constructor.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            component.gameObject = this;
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component(IntPtr pointer) => Live.Add(this);

        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Transform parent;

        public Transform(IntPtr pointer) : base(pointer) { }

        public void SetParent(Transform parent) => this.parent = parent;
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Rigidbody : Component
    {
        public Vector3 position, velocity;
        public float mass = 1f;
        public bool isKinematic;

        public Rigidbody(IntPtr pointer) : base(pointer) { }

        // Only impulses are asked for; the body has no rotation here.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (!isKinematic)
            {
                velocity += force * (1f / mass);
            }
        }
    }

    public class BoxCollider : Component
    {
        public Vector3 center, size;

        public BoxCollider(IntPtr pointer) : base(pointer) { }
    }

    public class LineRenderer : Component
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        public bool enabled = true;

        public LineRenderer(IntPtr pointer) : base(pointer) { }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        public Vector3 GetPosition(int index) => positions[index];
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
    }

    public static class Physics
    {
        // Rays that start inside a box don't hit it, as in Unity.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            bool found = false;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                // The ray is inside the box from its last entry into a slab to its first exit.
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = 0;
                for (int i = 0; i < 3; i++)
                {
                    float t1 = (box.center[i] - box.size[i] / 2f - origin[i]) / direction[i];
                    float t2 = (box.center[i] + box.size[i] / 2f - origin[i]) / direction[i];
                    if (MathF.Min(t1, t2) > enter)
                    {
                        enter = MathF.Min(t1, t2);
                        axis = i;
                    }
                    exit = MathF.Min(exit, MathF.Max(t1, t2));
                }
                if (enter >= 0f && enter <= exit && enter <= maxDistance)
                {
                    var normal = new Vector3();
                    normal[axis] = -MathF.Sign(direction[axis]);
                    hitInfo = new RaycastHit { point = origin + direction * enter, normal = normal };
                    maxDistance = enter;
                    found = true;
                }
            }
            return found;
        }

        public static bool CheckSphere(Vector3 position, float radius)
        {
            return Object.FindObjectsOfType<BoxCollider>().Any(box =>
            {
                var offset = new Vector3();
                for (int i = 0; i < 3; i++)
                {
                    offset[i] = MathF.Max(MathF.Abs(position[i] - box.center[i]) - box.size[i] / 2f, 0f);
                }
                return offset.magnitude <= radius;
            });
        }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    // The frame Unity runs itself: physics moves the bodies, then each live behaviour gets Update
    // and LateUpdate.
    public static class Engine
    {
        public static void Frame()
        {
            foreach (var body in Object.FindObjectsOfType<Rigidbody>().Where(body => !body.isKinematic))
            {
                body.position += body.velocity * Time.fixedDeltaTime;
            }
            foreach (var message in new[] { "Update", "LateUpdate" })
            {
                foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The new scene starts empty: only objects kept with DontDestroyOnLoad, and their children, stay.
        public static void LoadScene(string sceneName) => Object.Live.RemoveAll(component => !component.gameObject.Root.kept);
    }
}
