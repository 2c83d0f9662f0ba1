/*
 * Stand-in for the Unity engine's object model (UnityEngine.dll), which cannot be had here: a
 * hierarchy of GameObjects with components, Instantiate, deferred Destroy, GameObject.Find by path
 * and MonoBehaviour messages sent by EngineLoop, the frame step that the host calls. No rendering.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private string _name;
        internal bool Destroyed;

        protected Object() { Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && Destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            // The copy keeps the source's name here, whereas Unity appends "(Clone)" to the name
            // of the copied root.
            GameObject copy = source.CloneTree(map);
            foreach (var pair in map) if (pair.Value is Component c) c.Remap(map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.SendAwake();
            return (T)map[original];
        }

        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object target)
        {
            if (!ReferenceEquals(target, null) && !target.Destroyed) EngineLoop.Pending.Add(target);
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive when a new scene
        /// is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { Destroyed = true; Live.Remove(this); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new RectTransform());
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only sets the flag in this stub; Unity also sends OnEnable or OnDisable to the
        /// components, and Awake to those that were never awakened.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Only Awake is sent here, unlike Unity, which also sends OnEnable at once and Start
            // before the component's first Update.
            if (activeInHierarchy) component.SendMessage("Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.Owner = this;
            Components.Add(component);
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public Component GetComponent(string type) { return transform.GetComponent(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }

        /// <summary>An active object whose path ends with the given one, as "Parent/Child".</summary>
        public static GameObject Find(string path)
        {
            string[] parts = path.Trim('/').Split('/');
            foreach (Object o in Live.ToArray())
            {
                var go = o as GameObject;
                if (go == null || !go.activeInHierarchy) continue;
                Transform t = go.transform;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.name == parts[i]) { t = t.parent; i--; }
                if (i < 0) return go;
            }
            return null;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name);
            copy._active = _active;
            copy.Components[0].DestroyNow();
            copy.Components.Clear();
            foreach (Component c in Components)
            {
                Component clone = c.Clone();
                copy.Attach(clone);
                map[c] = clone;
            }
            map[this] = copy;
            Transform t = copy.transform;
            t.Children = new List<Transform>();
            t.Parent = null;
            foreach (Transform child in transform.Children)
                child.gameObject.CloneTree(map).transform.SetParent(t, false);
            return copy;
        }

        internal void SendAwake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in Components.ToArray()) c.SendMessage("Awake");
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.SendAwake();
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray())
            {
                c.SendMessage("OnDestroy");
                c.DestroyNow();
            }
            transform.SetParent(null, false);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject { get { return Owner; } }
        public Transform transform { get { return Owner == null ? null : Owner.transform; } }
        public override string name { get { return Owner.name; } set { Owner.name = value; } }

        public T GetComponent<T>()
        {
            foreach (Component c in Owner.Components) if (c is T found && !c.Destroyed) return found;
            return default(T);
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in Owner.Components) if (c.GetType().Name == type && !c.Destroyed) return c;
            return null;
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            foreach (Component c in node.gameObject.Components) if (c is T t && !c.Destroyed) found.Add(t);
            foreach (Transform child in node.Children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal Component Clone()
        {
            var copy = (Component)MemberwiseClone();
            Live.Add(copy);
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Listeners added at run time are not copied, as in Unity.
                    if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType) && field.GetValue(this) != null)
                        field.SetValue(copy, Activator.CreateInstance(field.GetValue(this).GetType()));
                }
            }
            return copy;
        }

        /// <summary>Points references into the copied hierarchy at their copies.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.Name == nameof(Owner) || field.FieldType.IsValueType) continue;
                    if (field.GetValue(this) is Object value && map.TryGetValue(value, out Object copy)) field.SetValue(this, copy);
                }
            }
        }

        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, null);
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        internal Transform Parent;

        public Transform parent { get { return Parent; } set { SetParent(value, true); } }
        public int childCount { get { return Children.Count; } }
        public Transform root { get { return Parent == null ? this : Parent.root; } }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // Adds local positions up the chain and ignores parent rotation and scale, unlike
            // Unity; there is also no setter.
            get { return Parent == null ? localPosition : Parent.position + localPosition; }
        }

        public Transform GetChild(int index) { return Children[index]; }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        /// <summary>
        /// worldPositionStays is ignored in this stub, so local position, rotation and scale never
        /// change; Unity, when it is true, adjusts them to keep the world pose.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (Parent != null) Parent.Children.Remove(this);
            Parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (Parent == null) return;
            Parent.Children.Remove(this);
            Parent.Children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.Children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Scale(sizeDelta, pivot); }
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta = sizeDelta - shift;
                anchoredPosition = anchoredPosition + Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta = sizeDelta + shift;
                anchoredPosition = anchoredPosition + Scale(shift, pivot);
            }
        }

        /// <summary>The size stretched by the anchors over the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                var parentRect = parent as RectTransform;
                Vector2 parentSize = parentRect == null ? Vector2.zero : new Vector2(parentRect.rect.width, parentRect.rect.height);
                Vector2 size = sizeDelta + Scale(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
    }

    /// <summary>
    /// The host's frame step, standing in for Unity's player loop: Step sends Update to every
    /// enabled MonoBehaviour that is active, then carries out the frame's Destroy calls; Quit
    /// raises Application.quitting and sends OnApplicationQuit.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Object> Pending = new List<Object>();

        public static void Step()
        {
            foreach (Object o in Object.Live.ToArray())
            {
                // Only Update is sent, unlike Unity's loop, which also sends Start, LateUpdate and
                // other per-frame messages.
                if (o is Behaviour b && !b.Destroyed && b.enabled && b.gameObject.activeInHierarchy) b.SendMessage("Update");
            }
            Object[] pending = Pending.ToArray();
            Pending.Clear();
            foreach (Object o in pending)
            {
                if (o is Component c && !(o is Transform)) { c.SendMessage("OnDestroy"); c.Owner.Components.Remove(c); }
                o.DestroyNow();
            }
            Input.EndFrame();
            Time.frameCount++;
        }

        public static void Quit()
        {
            Application.Quit();
            foreach (Object o in Object.Live.ToArray()) if (o is MonoBehaviour b) b.SendMessage("OnApplicationQuit");
        }
    }
}
