// Stand-in for the Unity engine's object model: objects, game objects, components, behaviours,
// their messages and the frame loop. No renderer; it keeps the state the mod computes with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object target)
        {
            // Destruction happens at once in this stub, so the object reads as null straight after
            // the call, while Unity's Destroy waits until after the current frame's Update loop.
            if (ReferenceEquals(target, null) || target.destroyed)
            {
                return;
            }
            if (target is GameObject gameObject)
            {
                gameObject.DestroyTree();
            }
            else if (target is Component component)
            {
                // A Transform passed here is removed from the list like any other component, while
                // Unity refuses to destroy a Transform and logs an error.
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                target.destroyed = true;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.Live.ToArray()
                .Where(o => findObjectsInactive == FindObjectsInactive.Include || o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<T>())
                .ToArray();
        }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = ReferenceEquals(left, null) || left.destroyed;
            bool rightNull = ReferenceEquals(right, null) || right.destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public static implicit operator bool(Object value)
        {
            return value != null;
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            Type transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            AddComponent(transformType);
            foreach (Type type in components.Where(t => t != transformType))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];

        /// <summary>
        /// Once the object is destroyed, reading activeSelf throws InvalidOperationException in
        /// this stub, where Unity throws MissingReferenceException.
        /// </summary>
        private bool isActiveSelf = true;

        // Reading a destroyed object throws, as in the engine.
        public bool activeSelf => destroyed ? throw new InvalidOperationException("The object of type 'GameObject' has been destroyed but you are still trying to access it.") : isActiveSelf;

        public bool activeInHierarchy => !destroyed && isActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public int layer { get; set; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.Wake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                if (includeInactive || at.gameObject.activeInHierarchy)
                {
                    T found = at.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Tree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }

        public void SetActive(bool value)
        {
            ChangeHierarchy(() => isActiveSelf = value);
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
            {
                foreach (GameObject below in child.gameObject.Tree())
                {
                    yield return below;
                }
            }
        }

        // Runs a change and sends OnEnable/OnDisable to the behaviours whose active state it changed.
        internal void ChangeHierarchy(Action change)
        {
            MonoBehaviour[] before = Tree().SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.isActiveAndEnabled).ToArray();
            change();
            foreach (MonoBehaviour behaviour in before.Where(b => !b.isActiveAndEnabled))
            {
                behaviour.Send("OnDisable");
            }
            foreach (GameObject o in Tree().Where(o => o.activeInHierarchy).ToArray())
            {
                foreach (MonoBehaviour behaviour in o.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!before.Contains(behaviour))
                    {
                        behaviour.Wake();
                    }
                }
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.isActiveAndEnabled)
                {
                    behaviour.Send("OnDisable");
                }
                if (behaviour.awoken)
                {
                    behaviour.Send("OnDestroy");
                }
            }
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyTree()
        {
            GameObject[] tree = Tree().ToArray();
            foreach (GameObject o in tree)
            {
                foreach (Component component in o.components.Skip(1).ToArray())
                {
                    o.RemoveComponent(component);
                }
            }
            transform.SetParent(null, false);
            foreach (GameObject o in tree)
            {
                o.destroyed = true;
                o.components[0].destroyed = true;
                Live.Remove(o);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInParent<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                bool wasActive = isActiveAndEnabled;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && wasActive != isActiveAndEnabled)
                {
                    behaviour.Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool awoken;

        // Awake once, then OnEnable, for a behaviour that has just become active.
        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (isActiveAndEnabled)
            {
                Send("OnEnable");
            }
        }

        // Messages are found by name on the behaviour's type and its bases, private or not.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; at != null && method == null; at = at.BaseType)
                {
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Each RunFrame adds exactly this step to unscaledTime, so after 60 frames it reads 1,
        /// while in Unity unscaledTime follows the real time elapsed.
        /// </summary>
        public const float FrameStep = 1f / 60f;

        public static int frameCount { get; private set; }

        public static float unscaledTime { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            unscaledTime += FrameStep;
        }
    }

    // The host's side of the player loop: one call runs one frame.
    public static class Engine
    {
        public static void RunFrame()
        {
            Time.Advance();
            InputSystem.InputAction.DispatchPressed();
            // Only Update and LateUpdate are broadcast and no Start message is ever sent in this
            // stub, while Unity calls Start once before a behaviour's first Update.
            Broadcast("Update");
            Broadcast("LateUpdate");
            InputSystem.InputControl.EndFrame();
        }

        // Destroys every object, for a host that builds a new world.
        public static void Reset()
        {
            foreach (GameObject o in GameObject.Live.Where(o => o.transform.parent == null).ToArray())
            {
                Object.Destroy(o);
            }
            InputSystem.InputControl.ReleaseAll();
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in GameObject.Live.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToArray())
            {
                if (behaviour.isActiveAndEnabled)
                {
                    behaviour.Send(message);
                }
            }
        }
    }
}
