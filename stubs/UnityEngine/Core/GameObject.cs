// Stand-in for the Unity engine: a scene object holding components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_ActiveSelf = true;
        Transform m_Transform;

        /// <summary>
        /// Any int is accepted here, while Unity allows only layers 0 to 31 and reports an error
        /// for others.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in its tag
        /// list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true)
        {
        }

        GameObject(string name, bool withTransform)
        {
            this.name = name;
            Engine.gameObjects.Add(this);
            if (withTransform)
                Attach(new Transform());
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        void Attach(Component c)
        {
            c.m_GameObject = this;
            var t = c as Transform;
            if (t != null)
            {
                if (m_Transform != null)
                {
                    t.CopyPlace(m_Transform);
                    components.Remove(m_Transform);
                    m_Transform.destroyed = true;
                }
                m_Transform = t;
                components.Insert(0, t);
            }
            else
                components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy)
                c.Activate();
            return c;
        }

        public Component AddComponent(string className)
        {
            Type found = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t != null && typeof(Component).IsAssignableFrom(t) && (t.FullName == className || (found == null && t.Name == className)))
                        found = t;
                }
            }
            if (found == null)
            {
                Debug.LogError("Can't add component because class '" + className + "' doesn't exist!");
                return null;
            }
            return AddComponent(found);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        internal Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                    return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components)
            {
                if (c is T && !c.destroyed)
                    list.Add((T)(object)c);
            }
            return list.ToArray();
        }

        internal T GetComponentInChildren<T>()
        {
            return (T)(object)GetComponentInChildren(typeof(T));
        }

        internal Component GetComponentInChildren(Type type)
        {
            if (!activeInHierarchy)
                return null;
            var c = GetComponent(type);
            if (c != null)
                return c;
            foreach (var child in transform.children)
            {
                c = child.gameObject.GetComponentInChildren(type);
                if (c != null)
                    return c;
            }
            return null;
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        internal bool activeInHierarchy
        {
            get
            {
                if (destroyed || !m_ActiveSelf)
                    return false;
                var p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
                return;
            var before = HierarchyStates();
            m_ActiveSelf = value;
            ApplyActiveChanges(before);
        }

        /// <summary>Each object of this hierarchy with whether it is active in the hierarchy.</summary>
        internal List<KeyValuePair<GameObject, bool>> HierarchyStates()
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            CollectStates(list);
            return list;
        }

        void CollectStates(List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(this, activeInHierarchy));
            foreach (var child in transform.children)
                child.gameObject.CollectStates(list);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable to the objects whose activeInHierarchy changed.</summary>
        internal static void ApplyActiveChanges(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var kv in before)
            {
                var go = kv.Key;
                bool now = go.activeInHierarchy;
                if (now == kv.Value || go.destroyed)
                    continue;
                foreach (var c in go.components.ToArray())
                {
                    if (c.destroyed)
                        continue;
                    if (now)
                        c.Activate();
                    else
                        c.Deactivate();
                }
            }
        }

        public static GameObject Find(string name)
        {
            foreach (var go in Engine.gameObjects.ToArray())
            {
                // Only the object's own name is compared, so a path such as "Parent/Child" finds
                // nothing here, while Unity's Find follows such paths through the hierarchy.
                if (go.activeInHierarchy && go.name == name)
                    return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // A sphere mesh and a SphereCollider are used whatever the type, while Unity builds
            // the matching shape, such as a cube mesh with a BoxCollider for a cube.
            var mesh = Mesh.Sphere();
            mesh.name = type.ToString();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Diffuse"));
            go.AddComponent<SphereCollider>();
            return go;
        }

        public void SendMessage(string methodName)
        {
            SendMessage(methodName, null, false);
        }

        public void SendMessage(string methodName, object value)
        {
            SendMessage(methodName, value, true);
        }

        void SendMessage(string methodName, object value, bool hasArg)
        {
            if (!activeInHierarchy)
                return;
            bool received = false;
            foreach (var c in components.ToArray())
            {
                var b = c as MonoBehaviour;
                if (b != null && !b.destroyed)
                    received |= Engine.SendMessageTo(b, methodName, value, hasArg);
            }
            if (!received)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public GUIText guiText
        {
            get { return GetComponent<GUIText>(); }
        }

        public GUITexture guiTexture
        {
            get { return GetComponent<GUITexture>(); }
        }

        public Camera camera
        {
            get { return GetComponent<Camera>(); }
        }

        public Renderer renderer
        {
            get { return GetComponent<Renderer>(); }
        }

        public AudioSource audio
        {
            get { return GetComponent<AudioSource>(); }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            var all = new List<GameObject>();
            foreach (var kv in HierarchyStates())
                all.Add(kv.Key);
            foreach (var go in all)
            {
                if (go.activeInHierarchy)
                {
                    foreach (var c in go.components.ToArray())
                        c.Deactivate();
                }
            }
            foreach (var go in all)
            {
                foreach (var c in go.components.ToArray())
                    c.SendDestroy();
            }
            if (transform.parent != null)
                transform.parent.children.Remove(transform);
            foreach (var go in all)
                go.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (var c in components)
                c.destroyed = true;
            Engine.gameObjects.Remove(this);
        }

        /// <summary>Copies a hierarchy with its components; references inside it point to the copies.</summary>
        internal static GameObject CloneHierarchy(GameObject original, Dictionary<Object, Object> map)
        {
            var root = CloneObjects(original, null, map);
            root.name = original.name + "(Clone)";
            foreach (var kv in map)
            {
                var c = kv.Key as Component;
                if (c != null)
                    ((Component)kv.Value).CopyFieldsFrom(c, map);
            }
            foreach (var kv in root.HierarchyStates())
            {
                if (kv.Value)
                {
                    foreach (var c in kv.Key.components.ToArray())
                        c.Activate();
                }
            }
            return root;
        }

        static GameObject CloneObjects(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, false);
            go.m_ActiveSelf = original.m_ActiveSelf;
            go.layer = original.layer;
            go.tag = original.tag;
            map[original] = go;
            foreach (var c in original.components)
            {
                if (c.destroyed)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            go.transform.m_Parent = parent;
            if (parent != null)
                parent.children.Add(go.transform);
            foreach (var child in original.transform.children)
                CloneObjects(child.gameObject, go.transform, map);
            return go;
        }
    }
}
