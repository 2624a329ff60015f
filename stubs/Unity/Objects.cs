// Stand-in for the Unity engine's object model (UnityEngine): a GameObject/Transform tree with sibling
// order, active state, components, destroy-as-null and screen-space RectTransform layout. A plain
// replacement written for this project's calls; the frame loop that drives it is HostStub.Host.
using System;
using System.Collections.Generic;
using HostStub;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static int _nextId;
        readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool Destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) Host.QueueDestroy(obj);
        }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Uses plain reference equality, so a destroyed object's Equals(null) is false here.
        /// Unity's Equals, like its ==, reports a destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) Host.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        bool _active = true;

        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) Host.Register(mb);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components)
                if (!c.Destroyed && c is T t) return t;
            return null;
        }

        internal List<Component> Components => _components;

        public bool activeSelf => _active;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject._active || t.gameObject.Destroyed) return false;
                return true;
            }
        }

        public void SetActive(bool on)
        {
            if (_active == on) return;
            _active = on;
            Host.ActiveChanged(this, on);
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        Vector3 _position;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        /// <summary>
        /// worldPositionStays is ignored here. Unity uses it to decide whether the world position
        /// is kept on reparenting.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = p;
            if (p != null) p.Children.Add(this);
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            var list = _parent.Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(i, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// The position is stored as given and does not move with the parent. In Unity, a child's
        /// world position follows its parent's.
        /// </summary>
        public virtual Vector3 position { get => _position; set => _position = value; }

        public virtual Vector3 TransformPoint(Vector3 local) => position + local;
    }

    /// <summary>
    /// Layout on one screen-space canvas with no rotation or scale: a rect placed in its parent's
    /// rect by anchors, offsets and pivot; a transform with no RectTransform parent stands for the
    /// whole screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        Rect ParentRect(out Vector2 origin)
        {
            if (parent is RectTransform p)
            {
                origin = p.position;
                return p.rect;
            }
            origin = Vector2.zero;
            return new Rect(0f, 0f, Screen.width, Screen.height);
        }

        Vector2 Size(Rect pr) => Vector2.Scale(pr.size, anchorMax - anchorMin) + sizeDelta;

        public Rect rect
        {
            get
            {
                var size = Size(ParentRect(out _));
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot's place on the screen.</summary>
        public override Vector3 position
        {
            get
            {
                var pr = ParentRect(out var origin);
                var reference = pr.min + Vector2.Scale(pr.size, Vector2.Lerp(anchorMin, anchorMax, 0f) + Vector2.Scale(anchorMax - anchorMin, pivot));
                return origin + reference + anchoredPosition;
            }
            set { anchoredPosition += (Vector2)(value - position); }
        }

        public override Vector3 TransformPoint(Vector3 local) => position + local;
    }

    public class Camera : Behaviour
    {
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>
        /// Stored but not used by RectTransform layout here, unlike Unity, where it scales the
        /// canvas's UI.
        /// </summary>
        public float scaleFactor = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable fields here, unlike Unity's read-only properties that report
        /// the actual display size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true. Unity projects through a given
        /// camera and returns false when the point misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera cam, out Vector2 local)
        {
            local = screen - (Vector2)rect.position;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screen)
        {
            ScreenPointToLocalPointInRectangle(rect, screen, null, out var local);
            return rect.rect.Contains(local);
        }
    }
}
