// Stand-in for the Unity engine (not Unity's code): objects, components and transforms with the behaviour the game relies on.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        /// <summary>A destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the frame, children with their parent.</summary>
        public static void Destroy(Object obj)
        {
            // Only a GameObject is queued. Passing a component, such as a MonoBehaviour, does
            // nothing here, while Unity removes that component at the end of the frame.
            if (obj is GameObject go)
                Engine.toDestroy.Add(go);
        }

        public static GameObject Instantiate(GameObject original) => Engine.Copy(original);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);

        /// <summary>Pass typeof(RectTransform) for a UI object.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            Engine.roots.Add(transform);
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform))
                    AddComponent(t);
            }
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type));
            if (activeInHierarchy)
                Engine.Wake(c);
            return c;
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value)
                return;
            // Unity calls OnDisable when an object goes inactive. The stub only flips the flag,
            // and reactivating the object runs WakeTree, which calls OnEnable again.
            activeSelf = value;
            if (activeInHierarchy)
                Engine.WakeTree(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        /// <summary>Active objects only, in hierarchy order.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.Walk(transform, true))
            {
                foreach (Component c in go.components)
                {
                    if (c is T t)
                        found.Add(t);
                }
            }
            return found.ToArray();
        }

        /// <summary>Active objects only; "A/B" matches an object B whose parent is A.</summary>
        public static GameObject Find(string path) => Engine.FindAll(path).Find(_ => true);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 up => rotation * Vector3.up;

        public Vector3 position
        {
            // Parent scale is ignored, unlike Unity. Under a parent scaled by 2, a child at local
            // (1,0,0) sits at world x=2 in Unity but at x=1 here.
            get => parentTransform is null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles { set => rotation = Quaternion.Euler(value.x, value.y, value.z); }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, other))
                    return true;
            }
            return false;
        }

        /// <summary>Keeps the world position and rotation.</summary>
        public void SetParent(Transform newParent)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            (parentTransform is null ? Engine.roots : parentTransform.children).Remove(this);
            parentTransform = newParent;
            (newParent is null ? Engine.roots : newParent.children).Add(this);
            position = pos;
            rotation = rot;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Unity derives rect from the anchors and the parent's size, and it equals sizeDelta only
        /// when the anchors coincide. The stub has no anchors or pivot, so rect is always
        /// sizeDelta.
        /// </summary>
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }

    /// <summary>Awake, OnEnable, Start, Update and LateUpdate are found by name, private ones too.</summary>
    public class MonoBehaviour : Component
    {
        internal bool awoken, started;
        /// <summary>
        /// In Unity, setting enabled runs OnEnable or OnDisable. Here it is a plain flag, read by
        /// Step's Update loop and by Wake.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class ScriptableObject : Object { }
    public class Texture2D : Object { }

    /// <summary>Blank placeholder art: only its name is shown.</summary>
    public class Sprite : Object { }

    public class Material : Object
    {
        public Color color = Color.white;
        public Material(string name) { this.name = name; }
        public Material(Material source) { name = source.name; color = source.color; }
    }

    public class Renderer : Component
    {
        public Material[] materials;
        /// <summary>The stand-in makes no per-renderer copies, so both names hold the same materials.</summary>
        public Material[] sharedMaterials { get => materials; set => materials = value; }
    }

    public class Camera : Component { }

    /// <summary>Plays nothing: there is no renderer.</summary>
    public class ParticleSystem : Component
    {
        public void Play() { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Ends the program after this frame.</summary>
        public static void Quit() => Engine.quit = true;
    }
}
