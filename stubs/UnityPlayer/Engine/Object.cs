// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): the members the game calls. Destroyed objects compare equal to null,
// AddComponent runs Awake at once; the messages and coroutines run in PlayerHost.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        readonly int m_InstanceId = ++s_NextId;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull) return true;
            if (yNull) return !Alive(x);
            if (xNull) return !Alive(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        public override bool Equals(object other) => other == null ? !Alive(this) : other is Object o && this == o;
        public override int GetHashCode() => m_InstanceId;
        public override string ToString() => Alive(this) ? name + " (" + GetType().FullName + ")" : "null";

        // Destroy takes effect at the end of the current player-loop phase, as Unity destroys
        // objects after the current Update; DestroyImmediate at once.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj.m_DestroyPending) return;
            obj.m_DestroyPending = true;
            PlayerHost.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity marks the object to survive a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in PlayerHost.LiveGameObjects())
                foreach (Component c in go.m_Components)
                    if (c is T found) return found;
            return null;
        }

        // No asset is instantiable here (prefabs do not load), so a clone is an empty GameObject of
        // the same name under the given parent.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.SetParent(parent, worldPositionStays);
            return clone;
        }

        internal virtual void DestroyNow() { m_Destroyed = true; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        readonly Transform m_Transform;

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            PlayerHost.RegisterGameObject(this);
        }

        public Transform transform => m_Transform;
        public int layer { get; set; }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_GameObject = this;
            m_Components.Add(component);
            // Only Awake is sent here; Unity also sends OnEnable to an enabled behaviour right
            // after Awake.
            if (component is MonoBehaviour behaviour) PlayerHost.Awaken(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T found) return found;
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            var found = GetComponentsInChildren<T>(true);
            return found.Length > 0 ? found[0] : default(T);
        }

        /// <summary>
        /// includeInactive is ignored and every descendant is searched, as these objects have no
        /// active state; Unity skips inactive objects when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, result);
            return result.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> result)
        {
            foreach (Component c in go.m_Components)
                if (c is T found) result.Add(found);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) Collect(child.gameObject, result);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            for (int i = m_Components.Count - 1; i >= 0; i--) m_Components[i].DestroyNow();
            m_Transform.SetParent(null, false);
            base.DestroyNow();
            PlayerHost.UnregisterGameObject(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject != null ? m_GameObject.transform : null;

        public T GetComponent<T>() => m_GameObject != null ? m_GameObject.GetComponent<T>() : default(T);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            base.DestroyNow();
            if (m_GameObject != null) m_GameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property in this stub: changing it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return PlayerHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => PlayerHost.StopCoroutine(routine);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            PlayerHost.DestroyBehaviour(this);
            base.DestroyNow();
        }
    }

    // No renderer draws the scene, so a transform only keeps its values; the direction helpers
    // leave directions as they are.
    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_Children = new List<Transform>();
        Transform m_Parent;

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            // Only the parent's position is added; Unity also applies the parent's rotation and
            // scale.
            get => m_Parent != null ? m_Parent.position + localPosition : localPosition;
            set => localPosition = m_Parent != null ? value - m_Parent.position : value;
        }

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept, so position follows the new
        /// parent; Unity with true keeps the world position instead.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);
        }

        public Vector3 TransformDirection(Vector3 direction) => direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => direction;
    }
}
