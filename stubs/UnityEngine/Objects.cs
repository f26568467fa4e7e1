// Stand-in for the Unity engine's scene objects (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Coroutine, CanvasGroup). Objects only keep the state set on them; Start/Update
// and coroutines are run by PlayerLoop.RunFrame (PlayerLoop.cs).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        // Takes effect at once (Unity waits for the end of the frame).
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed)
            {
                return;
            }
            obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
            destroyed = true;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        // The name is not kept: nothing reads it.
        public GameObject(string name)
        {
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        // Stand-in helper for a host program that builds its scene in code.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Register(behaviour);
            }
            return component;
        }

        // First attached component assignable to T (class or interface), else default.
        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        internal void RemoveComponent(Component component)
        {
            _components.Remove(component);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (Component component in _components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            if (gameObject != null)
            {
                gameObject.RemoveComponent(this);
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return PlayerLoop.StartCoroutine(this, routine);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            PlayerLoop.Unregister(this);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly int startFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, int startFrame)
        {
            this.owner = owner;
            this.routine = routine;
            this.startFrame = startFrame;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
    }
}
