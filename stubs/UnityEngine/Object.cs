// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// instance ids, destroy semantics, hierarchy, activation and the MonoBehaviour messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = string.Empty;
        internal bool Destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a;
            bool bNull = !b;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => _id;

        /// <summary>
        /// Gives the bare name, unlike Unity, which appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// Destruction takes effect at once here, unlike Unity, which defers Object.Destroy until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }

            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                // Destroying a Transform does nothing and logs nothing, unlike Unity, which
                // refuses it with an error.
                case Transform t:
                    break;
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    obj.Destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
            {
                go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
            }
        }

        /// <summary>
        /// The sort argument is ignored, and results stay in creation order, unlike Unity, which
        /// sorts by instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy))
                {
                    continue;
                }

                if (go is T asT)
                {
                    found.Add(asT);
                }

                found.AddRange(go.Components.OfType<T>());
            }

            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        internal SceneData Scene;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Scene = SceneManager.ActiveData;
            Scene.Roots.Add(this);
            All.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            Components.Add(rect ? new RectTransform() : new Transform());
            Components[0].gameObject = this;
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform) && t != typeof(Transform))
                {
                    AddComponent(t);
                }
            }
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => new Scene(transform.root.gameObject.Scene);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || Destroyed)
            {
                return;
            }

            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy)
            {
                Lifecycle.HierarchyActivationChanged(this, !before);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (!(transform is RectTransform))
                {
                    var rt = new RectTransform();
                    rt.TakeOver(transform);
                    Components[0] = rt;
                    rt.gameObject = this;
                }

                return transform;
            }

            // Only the INeedsRectTransform marker adds a component first, unlike Unity, which also
            // adds the components named by RequireComponent attributes.
            if (typeof(UI.INeedsRectTransform).IsAssignableFrom(type))
            {
                AddComponent(typeof(RectTransform));
            }

            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy)
            {
                Lifecycle.Activate(b);
            }

            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b)
            {
                Lifecycle.Deactivate(b, true);
            }

            Components.Remove(c);
            c.Destroyed = true;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            results.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, results);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return default;
        }

        public static GameObject Find(string name)
        {
            return All.FirstOrDefault(go => go && go.name == name && go.activeInHierarchy);
        }

        internal void MoveToScene(SceneData scene)
        {
            Scene.Roots.Remove(this);
            Scene = scene;
            if (transform.parent == null)
            {
                scene.Roots.Add(this);
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }

            foreach (Behaviour b in Components.OfType<Behaviour>().ToArray())
            {
                Lifecycle.Deactivate(b, true);
            }

            foreach (Component c in Components)
            {
                c.Destroyed = true;
            }

            Destroyed = true;
            transform.Detach();
            Scene.Roots.Remove(this);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken;
        internal bool Started;
        internal bool Enabled;
        internal bool DestroySent;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (value && gameObject.activeInHierarchy)
                {
                    Lifecycle.Activate(this);
                }
                else if (!value)
                {
                    Lifecycle.Deactivate(this, false);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutine.Begin(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Done = true;
            }
        }

        public void StopAllCoroutines() => Coroutine.StopAll(this);
    }

    /// <summary>Calls the MonoBehaviour messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) as Unity does.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Behaviour b, string message)
        {
            Type type = b.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        internal static void Activate(Behaviour b)
        {
            if (!b.Awoken)
            {
                b.Awoken = true;
                Send(b, "Awake");
            }

            if (b && b.enabled && !b.Enabled && b.gameObject.activeInHierarchy)
            {
                b.Enabled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Deactivate(Behaviour b, bool destroy)
        {
            if (b.Enabled)
            {
                b.Enabled = false;
                Send(b, "OnDisable");
            }

            if (destroy && b.Awoken && !b.DestroySent)
            {
                b.DestroySent = true;
                Send(b, "OnDestroy");
            }

            if (destroy)
            {
                Coroutine.StopAll(b);
            }
        }

        internal static void HierarchyActivationChanged(GameObject go, bool nowActive)
        {
            if (!go.activeInHierarchy.Equals(nowActive))
            {
                return;
            }

            foreach (Behaviour b in go.Components.OfType<Behaviour>().ToArray())
            {
                if (nowActive)
                {
                    Activate(b);
                }
                else
                {
                    Deactivate(b, false);
                }
            }

            if (!nowActive)
            {
                Coroutine.StopAll(go);
            }

            foreach (Transform child in go.transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    HierarchyActivationChanged(child.gameObject, nowActive);
                }
            }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);

        public static void LogException(Exception ex) => Console.WriteLine("[Unity exception] " + ex);
    }
}
