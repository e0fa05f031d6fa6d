// A stand-in for the Unity engine, which no registry serves: only the UnityEngine members that the
// scripts use, and the host's part that runs them (lifecycle messages, coroutines, a clock stepped
// frame by frame, a button press). It is not Unity and renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T GetComponent<T>() where T : MonoBehaviour
        {
            foreach (MonoBehaviour behaviour in _behaviours)
            {
                if (behaviour is T found) return found;
            }
            return null;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var behaviour = new T { gameObject = this };
            // As Unity's serializer does: a serializable event field left null gets an instance
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.FieldType == typeof(UnityEvent) && field.GetValue(behaviour) == null)
                {
                    field.SetValue(behaviour, new UnityEvent());
                }
            }
            _behaviours.Add(behaviour);
            if (activeInHierarchy) behaviour.Activate();
            return behaviour;
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (wasActive != activeInHierarchy) Propagate(value);
        }

        // Sends OnEnable/OnDisable (and the first Awake) down the part of the hierarchy whose state changed
        private void Propagate(bool active)
        {
            foreach (MonoBehaviour behaviour in _behaviours.ToArray())
            {
                if (activeInHierarchy != active) return;
                if (active) behaviour.Activate(); else behaviour.Deactivate();
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (child.activeSelf && child.activeInHierarchy == active) child.Propagate(active);
            }
        }
    }

    public class Transform : Object
    {
        private readonly List<Transform> _children = new List<Transform>();

        internal Transform(GameObject owner)
        {
            gameObject = owner;
        }

        public GameObject gameObject { get; }
        internal Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// Reparenting here sends no OnEnable or OnDisable even when it changes activeInHierarchy,
        /// unlike Unity, which sends them on such a move.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }
    }

    public class MonoBehaviour : Object
    {
        private bool _awoken;
        private bool _enabled;
        private bool _startQueued;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>
        /// This stub starts the routine on any object, unlike Unity, which refuses to start a
        /// coroutine on an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.MoveNext();
            if (!coroutine.done) EngineHost.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.done = true;
            EngineHost.Coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in EngineHost.Coroutines.FindAll(c => c.owner == this))
            {
                StopCoroutine(coroutine);
            }
        }

        internal void Activate()
        {
            if (!_awoken)
            {
                _awoken = true;
                Send("Awake");
            }
            if (_enabled || !gameObject.activeInHierarchy) return;
            _enabled = true;
            Send("OnEnable");
            if (_startQueued) return;
            _startQueued = true;
            EngineHost.PendingStart.Add(this);
        }

        internal void Deactivate()
        {
            if (!_enabled) return;
            _enabled = false;
            StopAllCoroutines();
            Send("OnDisable");
        }

        // Lifecycle messages are the behaviour's own methods, called by name
        internal void Send(string message)
        {
            // A message declared to return IEnumerator is only called here, so its body never
            // runs, unlike Unity, which runs such a Start as a coroutine.
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        internal readonly MonoBehaviour owner;
        internal float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _routine = routine;
        }

        internal void MoveNext()
        {
            // Any yielded value other than WaitForSeconds, a yielded Coroutine included, resumes
            // at the next Step, unlike Unity, which waits until the yielded coroutine ends.
            if (!_routine.MoveNext()) done = true;
            else if (!done) resumeAt = _routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Debug
    {
        // One line each, its level shown, on standard error: Unity's Console is apart from what the user sees
        public static void Log(object message, Object context = null) => Console.Error.WriteLine("[Log] " + message);
        public static void LogWarning(object message, Object context = null) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message, Object context = null) => Console.Error.WriteLine("[Error] " + message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    /// <summary>
    /// The host's part of the stand-in: the frame step and the press that the UI's event system makes.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();

        /// <summary>Advances Time.time, calls the pending Start methods, then resumes the routines that are due.</summary>
        public static void Step(float seconds)
        {
            Time.time += seconds;
            foreach (MonoBehaviour behaviour in PendingStart.ToArray())
            {
                if (!behaviour.gameObject.activeInHierarchy) continue;
                PendingStart.Remove(behaviour);
                behaviour.Send("Start");
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.done || Time.time < coroutine.resumeAt) continue;
                coroutine.MoveNext();
                if (coroutine.done) Coroutines.Remove(coroutine);
            }
        }

        /// <summary>A click: onClick is invoked only while the button is interactable and active in the hierarchy.</summary>
        public static void Press(Button button)
        {
            if (button.interactable && button.gameObject.activeInHierarchy) button.onClick.Invoke();
        }
    }
}
