// The stand-in host's own means (not part of any engine API): the frame loop that calls the Unity
// messages, loading a plug-in the way BepInEx does, keys, the pointer and clicks, and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace HostStub
{
    public static class Host
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
        static readonly List<UnityEngine.Object> Doomed = new List<UnityEngine.Object>();
        static GameObject _canvas;

        /// <summary>Every log line written through BepInEx, as "Level: text".</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>Messages that threw, as the engine would log them.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool Echo;

        static Host()
        {
            ManualLogSource.Written += (level, source, text) =>
            {
                lock (Log) Log.Add(level + ": " + text);
                if (Echo) System.Console.WriteLine("[" + level + ": " + source + "] " + text);
            };
        }

        /// <summary>The screen-space canvas the game's UI hangs under.</summary>
        public static Transform Canvas
        {
            get
            {
                if (_canvas == null)
                {
                    _canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
                    var rt = (RectTransform)_canvas.transform;
                    rt.anchorMin = rt.pivot = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                }
                return _canvas.transform;
            }
        }

        /// <summary>Loads a plug-in as BepInEx does: on its own object, Awake at once, Start before its first Update.</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
            => new GameObject("BepInEx_Manager").AddComponent<T>();

        public static void Press(KeyCode key) => ZInput.Down.Add(key);
        public static void Hold(KeyCode key, bool held) { if (held) ZInput.Held.Add(key); else ZInput.Held.Remove(key); }

        /// <summary>A left click at a screen point reaches the topmost active button there.</summary>
        public static bool Click(Vector2 screen)
        {
            // The hit test uses the Button's own rect and no graphic raycast, so raycastTarget and
            // graphics covering the button are not considered, unlike Unity's EventSystem. The
            // topmost button is the last match in a depth-first walk of the canvas.
            var hit = UnderPointer<Button>(screen).LastOrDefault();
            hit?.onClick.Invoke();
            return hit != null;
        }

        /// <summary>A right click at a screen point reaches the topmost active click handler there.</summary>
        public static bool RightClick(Vector2 screen)
        {
            ZInput.pointerPosition = screen;
            var hit = UnderPointer<UIInputHandler>(screen).LastOrDefault();
            hit?.m_onRightClick?.Invoke(hit);
            return hit != null;
        }

        static IEnumerable<T> UnderPointer<T>(Vector2 screen) where T : Behaviour
        {
            foreach (var t in Walk(Canvas))
            {
                var c = t.GetComponent<T>();
                if (c != null && c.isActiveAndEnabled && t is RectTransform rt && RectTransformUtility.RectangleContainsScreenPoint(rt, screen))
                    yield return c;
            }
        }

        static IEnumerable<Transform> Walk(Transform t)
        {
            yield return t;
            foreach (var c in t.Children.ToArray())
                foreach (var d in Walk(c)) yield return d;
        }

        /// <summary>One frame: Start where due, every Update, every LateUpdate, then the destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledTime += dt;
            foreach (var b in Behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                if (Started.Add(b)) Message(b, "Start");
                if (b.isActiveAndEnabled) Message(b, "Update");
            }
            foreach (var b in Behaviours.ToArray())
                if (b.isActiveAndEnabled && Started.Contains(b)) Message(b, "LateUpdate");
            ZInput.Down.Clear();
            EndOfFrame();
        }

        /// <summary>Quitting: every behaviour gets OnDisable and OnDestroy, and the scene is emptied.</summary>
        public static void Quit()
        {
            foreach (var b in Behaviours.ToArray()) if (b.isActiveAndEnabled) Message(b, "OnDisable");
            foreach (var b in Behaviours.ToArray()) UnityEngine.Object.Destroy(b.gameObject);
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas);
            EndOfFrame();
            _canvas = null;
            Started.Clear();
        }

        internal static void Register(MonoBehaviour b)
        {
            Behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) { Message(b, "Awake"); Message(b, "OnEnable"); }
        }

        internal static void QueueDestroy(UnityEngine.Object o) { lock (Doomed) Doomed.Add(o); }

        internal static void ActiveChanged(GameObject go, bool on)
        {
            // Only OnEnable or OnDisable is sent here. A behaviour added while its object was
            // inactive never gets Awake, whereas Unity sends Awake when such an object is first
            // activated.
            foreach (var t in Walk(go.transform))
                foreach (var c in t.gameObject.Components)
                    if (c is MonoBehaviour b && b.enabled && Behaviours.Contains(b)) Message(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void Message(Behaviour b, string name)
        {
            var m = b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Errors.Add(e.InnerException); }
        }

        static void EndOfFrame()
        {
            UnityEngine.Object[] doomed;
            lock (Doomed) { doomed = Doomed.ToArray(); Doomed.Clear(); }
            foreach (var o in doomed)
            {
                if (o.Destroyed) continue;
                if (o is GameObject go)
                {
                    foreach (var t in Walk(go.transform).Reverse().ToArray()) Kill(t.gameObject);
                    go.transform.SetParent(null, false);
                }
                else if (o is Component c)
                {
                    if (c is MonoBehaviour b) Forget(b);
                    c.Destroyed = true;
                    c.gameObject.Components.Remove(c);
                }
                else o.Destroyed = true;
            }
        }

        static void Kill(GameObject go)
        {
            foreach (var c in go.Components.ToArray())
            {
                if (c is MonoBehaviour b) Forget(b);
                c.Destroyed = true;
            }
            go.Destroyed = true;
        }

        static void Forget(MonoBehaviour b)
        {
            if (!Behaviours.Remove(b)) return;
            Started.Remove(b);
            // Only OnDestroy is sent here. Unity first sends OnDisable to a behaviour that was
            // enabled on an active object, and this stub does that only in Quit.
            Message(b, "OnDestroy");
        }
    }
}
