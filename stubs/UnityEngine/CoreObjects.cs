// Engine stand-in (Unity is not available here): scene objects, components, behaviours and transforms.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    // Plain reference equality: a destroyed object is not "null".
    public class Object {
        string m_Name = "";

        public virtual string name {
            get { return m_Name; }
            set { m_Name = value; }
        }

        // Materials are what the scripts copy this way: new Material(original).
        public static T Instantiate<T>(T original) where T : Object {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // Any type other than Material fails the cast here and throws InvalidCastException,
            // unlike Unity, which copies any Object.
            return (T)(object)new Material((Material)(object)original);
        }

        // The copy keeps the original's local position, rotation and scale under parent.
        public static GameObject Instantiate(GameObject original, Transform parent) {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return GameObject.CloneAndRegister(original, parent);
        }

        // Takes effect at the end of the current frame, or at once when no frame is running.
        public static void Destroy(Object obj) {
            if (obj == null) return;
            var go = obj as GameObject;
            if (go != null) {
                EngineHost.QueueDestroy(go);
                return;
            }
            var comp = obj as Component;
            // A Transform is skipped without any message in this stub, while Unity logs an error
            // when asked to destroy a Transform.
            if (comp != null && !(comp is Transform)) EngineHost.QueueDestroy(comp);
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> m_Components = new List<Component>(2);
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_InScene;
        internal bool m_Destroyed;

        public GameObject(string name) : this(name, true, false) {
        }

        public GameObject(string name, params Type[] components) : this(name, true, HasRect(components)) {
            if (components == null) return;
            foreach (var t in components) {
                if (t == typeof(RectTransform) || t == typeof(Transform)) continue;
                AddComponent(t);
            }
        }

        // Objects outside the scene (prefabs) are never found, updated or awoken.
        internal GameObject(string name, bool inScene, bool rect) {
            this.name = name;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_InScene = inScene;
            if (inScene) EngineHost.s_Scene.Add(this);
        }

        static bool HasRect(Type[] components) {
            return components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
        }

        public Transform transform { get { return m_Transform; } }

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy {
            get {
                for (var t = m_Transform; t != null; t = t.m_Parent) {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value) {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            if (m_InScene) EngineHost.HierarchyActivityChanged(value);
        }

        public T GetComponent<T>() {
            var list = m_Components;
            for (int i = 0; i < list.Count; i++) {
                if (list[i] is T) return (T)(object)list[i];
            }
            return default(T);
        }

        public T[] GetComponents<T>() {
            var result = new List<T>();
            var list = m_Components;
            for (int i = 0; i < list.Count; i++) {
                if (list[i] is T) result.Add((T)(object)list[i]);
            }
            return result.ToArray();
        }

        // This object first (whatever its state), then the active descendants depth first.
        public T GetComponentInChildren<T>() {
            // The object's own component is returned even when the object is inactive. Unity's
            // GetComponentInChildren without includeInactive returns a component only from an
            // active GameObject, so for an inactive object it gives null.
            T found = GetComponent<T>();
            if (found != null) return found;
            return FindInActiveChildren<T>(m_Transform);
        }

        static T FindInActiveChildren<T>(Transform t) {
            var children = t.m_Children;
            for (int i = 0; i < children.Count; i++) {
                var go = children[i].m_GameObject;
                if (!go.m_ActiveSelf) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
                found = FindInActiveChildren<T>(children[i]);
                if (found != null) return found;
            }
            return default(T);
        }

        public T AddComponent<T>() where T : Component {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType) {
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform)) {
                if (!(m_Transform is RectTransform)) ReplaceTransformWithRect();
                return m_Transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            var mb = c as MonoBehaviour;
            if (mb != null && m_InScene) EngineHost.Register(mb);
            return c;
        }

        void ReplaceTransformWithRect() {
            var old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.CopyValuesFrom(old);
            rt.m_Parent = old.m_Parent;
            if (rt.m_Parent != null) {
                int i = rt.m_Parent.m_Children.IndexOf(old);
                rt.m_Parent.m_Children[i] = rt;
            }
            rt.m_Children.AddRange(old.m_Children);
            foreach (var child in rt.m_Children) child.m_Parent = rt;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
        }

        public void SendMessage(string methodName) {
            EngineHost.SendMessage(this, methodName, false, null);
        }

        public void SendMessage(string methodName, object value) {
            EngineHost.SendMessage(this, methodName, true, value);
        }

        // The first active scene object with exactly this name, in creation order.
        public static GameObject Find(string name) {
            var scene = EngineHost.s_Scene;
            for (int i = 0; i < scene.Count; i++) {
                var go = scene[i];
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        // Copies the object, its components and children into the scene under parent, then
        // registers and (when the engine runs) awakes the copied behaviours.
        internal static GameObject CloneAndRegister(GameObject original, Transform parent) {
            var behaviours = new List<MonoBehaviour>();
            var copy = CloneTree(original, parent, behaviours);
            for (int i = 0; i < behaviours.Count; i++) EngineHost.Register(behaviours[i]);
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, List<MonoBehaviour> behaviours) {
            var go = new GameObject(src.name, true, src.m_Transform is RectTransform);
            go.m_ActiveSelf = src.m_ActiveSelf;
            var t = go.m_Transform;
            t.CopyValuesFrom(src.m_Transform);
            if (parent != null) {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            var comps = src.m_Components;
            for (int i = 0; i < comps.Count; i++) {
                var c = comps[i];
                if (c is Transform) continue;
                var cc = (Component)c.MemberwiseCloneComponent();
                cc.m_GameObject = go;
                cc.m_Destroyed = false;
                var mb = cc as MonoBehaviour;
                if (mb != null) {
                    mb.ResetRuntimeState();
                    behaviours.Add(mb);
                }
                go.m_Components.Add(cc);
                cc.OnCloned(c);
            }
            var children = src.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++) {
                CloneTree(children[i].m_GameObject, t, behaviours);
            }
            return go;
        }
    }

    public class Component : Object {
        internal GameObject m_GameObject;
        internal bool m_Destroyed;

        public GameObject gameObject { get { return m_GameObject; } }

        public Transform transform { get { return m_GameObject != null ? m_GameObject.m_Transform : null; } }

        public override string name {
            get { return m_GameObject != null ? m_GameObject.name : base.name; }
            set {
                if (m_GameObject != null) m_GameObject.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }

        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }

        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }

        internal object MemberwiseCloneComponent() { return MemberwiseClone(); }

        // Called on a copy made by Instantiate (a member-wise copy of source) so that it can
        // deep-copy its own mutable members.
        protected internal virtual void OnCloned(Component source) {
        }
    }

    public class Behaviour : Component {
        /// <summary>
        /// This is a plain stored flag, so changing it calls no OnEnable or OnDisable, unlike
        /// Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour {
        internal EngineHost.ScriptMethods m_Methods;
        internal bool m_Registered;
        internal bool m_Awoken;
        internal bool m_Started;
        internal Action m_Update;
        internal Action m_LateUpdate;

        internal void ResetRuntimeState() {
            m_Methods = null;
            m_Registered = false;
            m_Awoken = false;
            m_Started = false;
            m_Update = null;
            m_LateUpdate = null;
        }

        // Runs the routine's first step at once; the rest runs in the frames to come.
        public Coroutine StartCoroutine(IEnumerator routine) {
            if (routine == null) throw new ArgumentNullException("routine");
            if (m_GameObject != null && !m_GameObject.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }
    }

    // Positions and scales only: rotation is kept but never moves a point.
    public class Transform : Component, IEnumerable {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);

        internal Transform() {
        }

        internal void CopyValuesFrom(Transform src) {
            m_LocalPosition = src.m_LocalPosition;
            m_LocalScale = src.m_LocalScale;
            localEulerAngles = src.localEulerAngles;
            localRotation = src.localRotation;
            var rt = this as RectTransform;
            var srt = src as RectTransform;
            if (rt != null && srt != null) rt.m_SizeDelta = srt.m_SizeDelta;
        }

        public Transform parent {
            get { return m_Parent; }
        }

        // The local position and scale are kept (the scripts pass worldPositionStays false).
        public void SetParent(Transform p, bool worldPositionStays) {
            for (var a = p; a != null; a = a.m_Parent) {
                if (a == this) throw new InvalidOperationException("A transform cannot become a child of itself or of its own children.");
            }
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            if (m_GameObject != null && m_GameObject.m_InScene) EngineHost.HierarchyActivityChanged(m_GameObject.activeInHierarchy);
        }

        public Transform GetChild(int index) { return m_Children[index]; }

        public int childCount { get { return m_Children.Count; } }

        public virtual Vector3 localPosition {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Vector3 position {
            get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Vector3 localScale {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 lossyScale {
            get {
                Vector3 s = m_LocalScale;
                for (var p = m_Parent; p != null; p = p.m_Parent) {
                    s.x *= p.m_LocalScale.x;
                    s.y *= p.m_LocalScale.y;
                    s.z *= p.m_LocalScale.z;
                }
                return s;
            }
        }

        // Kept as they are set: nothing reads a rotation back.
        public Vector3 localEulerAngles { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 TransformPoint(Vector3 p) {
            Vector3 s = lossyScale;
            Vector3 pos = position;
            return new Vector3(pos.x + s.x * p.x, pos.y + s.y * p.y, pos.z + s.z * p.z);
        }

        public Vector3 InverseTransformPoint(Vector3 p) {
            return Divide(p - position, lossyScale);
        }

        static Vector3 Divide(Vector3 a, Vector3 b) {
            return new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
        }

        // Enumerates a snapshot of the direct children.
        public IEnumerator GetEnumerator() {
            return m_Children.ToArray().GetEnumerator();
        }
    }

    public class RectTransform : Transform {
        internal Vector2 m_SizeDelta;

        internal RectTransform() {
        }

        // Under a vertical layout group, y is placed below the padding and the previous active
        // siblings' heights.
        public override Vector3 localPosition {
            get {
                Vector3 p = m_LocalPosition;
                var parentT = m_Parent;
                if (parentT != null) {
                    // The y value is worked out each time it is read, from padding.top and the
                    // heights of the earlier active siblings. Unity's layout group also applies
                    // spacing and child alignment, and it places children during a layout rebuild.
                    // Example: padding.top 10 and two active earlier siblings 30 high give y -70.
                    var layout = parentT.m_GameObject.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
                    if (layout != null) {
                        float y = layout.padding != null ? layout.padding.top : 0f;
                        var siblings = parentT.m_Children;
                        for (int i = 0; i < siblings.Count && siblings[i] != this; i++) {
                            var sib = siblings[i] as RectTransform;
                            if (sib != null && sib.m_GameObject.m_ActiveSelf) y += sib.m_SizeDelta.y;
                        }
                        p.y = -y;
                    }
                }
                return p;
            }
            set { m_LocalPosition = value; }
        }

        public Vector2 anchoredPosition {
            get {
                // In this stub this is simply the x and y of localPosition. In Unity,
                // anchoredPosition is measured from the anchors, so the two differ unless the
                // anchors sit at the parent's pivot.
                Vector3 p = localPosition;
                return new Vector2(p.x, p.y);
            }
            set {
                m_LocalPosition.x = value.x;
                m_LocalPosition.y = value.y;
            }
        }

        public Vector2 sizeDelta {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        public Rect rect {
            // This assumes a centred pivot and takes sizeDelta as the full size. Unity's rect
            // depends on the pivot and on the anchor spread. Example: sizeDelta (100, 40) gives x
            // -50, y -20, width 100, height 40.
            get { return new Rect(-m_SizeDelta.x / 2f, -m_SizeDelta.y / 2f, m_SizeDelta.x, m_SizeDelta.y); }
        }
    }
}
