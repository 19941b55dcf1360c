// Stand-in for the Unity engine's object model: objects, game objects, components and the frame loop.
// Only what the plug-ins and the other stand-ins call, each doing the plain thing its name says.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Plays the engine's object life cycle synchronously in one process: Destroy, activation
    /// changes and added components send their messages at once through MonoBehaviour.SendMessage,
    /// and MonoBehaviour.RunFrame stands in for the player loop.
    /// </summary>
    public class Object
    {
        private bool m_destroyed;

        public virtual string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            // Destruction takes effect at once, so the object compares equal to null on the very
            // next line, whereas Unity holds the actual destruction back until after the current
            // Update loop.
            obj.m_destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.m_destroyed;
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform
        {
            get { return (Transform)m_components[0]; }
        }

        public bool activeSelf
        {
            get { return m_active; }
        }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_active == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            m_active = value;
            if (activeInHierarchy != wasActive)
            {
                NotifyActive(activeInHierarchy);
            }
        }

        private void NotifyActive(bool active)
        {
            foreach (Component component in m_components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.enabled)
                {
                    behaviour.SendMessage(active ? "OnEnable" : "OnDisable");
                }
            }
            foreach (Transform child in transform.Children())
            {
                if (child.gameObject.m_active)
                {
                    child.gameObject.NotifyActive(active);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform))
            {
                return transform;
            }
            var component = (Component)Activator.CreateInstance(type);
            component.m_gameObject = this;
            if (component is RectTransform rect)
            {
                // A RectTransform takes the place of the plain Transform.
                rect.TakeOver(transform);
                m_components[0] = rect;
                return rect;
            }
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Add(behaviour);
                // Awake is sent here even when the game object is inactive, whereas Unity holds
                // Awake back until the object first becomes active.
                behaviour.SendMessage("Awake");
                if (activeInHierarchy && behaviour.enabled)
                {
                    behaviour.SendMessage("OnEnable");
                }
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (type.IsInstanceOfType(component) && component)
                {
                    return component;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in m_components)
            {
                if (component is T match && component)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform cursor = transform; cursor != null; cursor = cursor.parent)
            {
                T found = cursor.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in m_components.ToArray())
            {
                Destroy(component);
            }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return m_gameObject.GetComponent(type);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                {
                    behaviour.SendMessage(value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private bool m_started;

        internal void SendMessage(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception from a message and goes on with the frame.
                Console.Error.WriteLine(e.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type cursor = type; method == null && cursor != typeof(MonoBehaviour); cursor = cursor.BaseType)
                {
                    method = cursor.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = method;
            }
            return method;
        }

        internal override void OnDestroyed()
        {
            s_live.Remove(this);
            // Only OnDestroy is sent here, whereas Unity first sends OnDisable to a behaviour that
            // is enabled and active when it is destroyed.
            SendMessage("OnDestroy");
        }

        /// <summary>
        /// Runs one frame of the stand-in: advances Time, calls Start once, then Update, LateUpdate
        /// and OnGUI on every live, enabled behaviour that has them.
        /// </summary>
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                // OnGUI is sent once per frame here, whereas Unity calls it once for each GUI
                // event, often several times in a frame.
                if (message == "OnGUI")
                {
                    GUI.Labels.Clear();
                }
                foreach (MonoBehaviour behaviour in s_live.ToArray())
                {
                    if (!behaviour || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    if (!behaviour.m_started)
                    {
                        behaviour.m_started = true;
                        behaviour.SendMessage("Start");
                    }
                    behaviour.SendMessage(message);
                }
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 localPosition;

        public Transform parent
        {
            get { return m_parent; }
        }

        public Vector3 position
        {
            // Position is the sum of local offsets up the parent chain, whereas Unity also applies
            // each parent's rotation and scale, which this stub does not model.
            get { return m_parent == null ? localPosition : m_parent.position + localPosition; }
            set { localPosition = m_parent == null ? value : value - m_parent.position; }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public int GetSiblingIndex()
        {
            // A root transform gives 0 here, whereas Unity gives its index among the scene's root
            // objects.
            return m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        }

        internal Transform[] Children()
        {
            return m_children.ToArray();
        }

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            m_parent = old.m_parent;
            if (m_parent != null)
            {
                m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            }
            foreach (Transform child in old.m_children)
            {
                child.m_parent = this;
                m_children.Add(child);
            }
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }

        public void SetAsLastSibling()
        {
            // A root transform is left where it is, whereas Unity moves it to the end of the
            // scene's root order.
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Add(this);
            }
        }
    }
}
