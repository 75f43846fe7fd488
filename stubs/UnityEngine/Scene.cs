// Stand-in for Unity's engine: live objects, GameObjects with their components and transforms, and the
// player loop that calls the scripts' messages. Only the members that the plugin, the stand-in game and
// the tests call are here; nothing rotates and nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        // Carried out at the end of the frame, as in Unity.
        public static void Destroy(Object obj) { if (obj != null) Engine.destroyQueue.Add(obj); }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        // Unity's equality: a destroyed object equals null.
        public static bool operator ==(Object x, Object y) => x is null || x.destroyed ? y is null || y.destroyed : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); Engine.objects.Add(this); }

        // Every live GameObject belongs to the one loaded scene.
        public SceneManagement.Scene scene => new SceneManagement.Scene(this != null);
        internal bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this; components.Add(c);
            // A particle system brings its renderer along, as Unity's does.
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Send(b, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        // Like Unity's default, inactive GameObjects are left out.
        public T[] GetComponentsInChildren<T>() => !activeInHierarchy ? new T[0] :
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity's built-in sphere mesh is art this stand-in doesn't have: a blank mesh of that name.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>(); go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { public bool enabled = true; }

    public sealed class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition, localScale = Vector3.one;

        // Every caller passes false: the local position and scale are kept under the new parent.
        public void SetParent(Transform parent, bool worldPositionStays)
        { this.parent?.children.Remove(this); this.parent = parent; parent?.children.Add(this); }

        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position => parent is null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
        public Vector3 InverseTransformVector(Vector3 vector)
        { Vector3 s = lossyScale; return new Vector3(vector.x / s.x, vector.y / s.y, vector.z / s.z); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>
    /// Stand-in only, Unity has no such class: the scene's live objects, the shaders the game ships and
    /// one call that runs a frame of Unity's player loop.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        /// <summary>What Shader.Find answers from; the game and the tests may change it.</summary>
        public static List<Shader> Shaders;

        static Engine() => Reset();

        /// <summary>An empty scene at time 0 with the built-in shaders, for each test.</summary>
        public static void Reset()
        {
            objects.Clear(); destroyQueue.Clear();
            Time.time = Time.unscaledTime = 0f; Time.timeScale = 1f;
            Shaders = new List<Shader> { new Shader("Unlit/Color", "_Color"), new Shader("Sprites/Default", "_MainTex", "_Color"),
                new Shader("Legacy Shaders/Particles/Additive", "_MainTex", "_TintColor") };
        }

        public static void RunFrame(float deltaTime)
        {
            Time.unscaledTime += deltaTime; Time.time += deltaTime * Time.timeScale;
            Send("Update");
            // Unity simulates particles before LateUpdate, so LateUpdate sees this frame's particles.
            foreach (ParticleSystem ps in Object.FindObjectsOfType<ParticleSystem>()) ps.Step(deltaTime * Time.timeScale);
            Send("LateUpdate");
            // Destroys that OnDestroy asks for are carried out in the same frame.
            while (destroyQueue.Count > 0) { Object o = destroyQueue[0]; destroyQueue.RemoveAt(0); Kill(o); }
        }

        static void Send(string message)
        { foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) if (b.enabled) Send(b, message); }

        // Unity calls the messages by name, private ones included.
        internal static void Send(MonoBehaviour b, string message) =>
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);

        static void Kill(Object o)
        {
            if (o.destroyed) return;
            o.destroyed = true;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) Kill(child.gameObject);
                foreach (Component c in g.components.ToArray()) Kill(c);
                g.transform.SetParent(null, false); objects.Remove(g);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b) Send(b, "OnDestroy");
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }
}
