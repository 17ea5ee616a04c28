// Stand-in for the Unity engine: a part attached to a GameObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return m_GameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_GameObject.GetComponentInChildren<T>();
        }

        public void SendMessage(string methodName)
        {
            m_GameObject.SendMessage(methodName);
        }

        public void SendMessage(string methodName, object value)
        {
            m_GameObject.SendMessage(methodName, value);
        }

        public Camera camera
        {
            get { return m_GameObject.camera; }
        }

        public GUIText guiText
        {
            get { return m_GameObject.guiText; }
        }

        /// <summary>The object became active in the hierarchy (or the component was added to an active one).</summary>
        internal virtual void Activate()
        {
        }

        /// <summary>The object stops being active in the hierarchy.</summary>
        internal virtual void Deactivate()
        {
        }

        internal virtual void SendDestroy()
        {
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (this is Transform && m_GameObject.transform == this)
            {
                Debug.LogError("Can't destroy Transform component of '" + m_GameObject.name + "'.");
                return;
            }
            if (m_GameObject.activeInHierarchy)
                Deactivate();
            SendDestroy();
            m_GameObject.components.Remove(this);
            destroyed = true;
        }

        /// <summary>Copies the fields a scene file would keep, with references inside the copied hierarchy remapped.</summary>
        internal void CopyFieldsFrom(Component original, Dictionary<Object, Object> map)
        {
            for (var t = original.GetType(); t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Component).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // For game types only public fields are copied, so a private field marked
                    // SerializeField is not copied, though Unity's Instantiate copies it; a public
                    // field is copied whatever its type.
                    if (f.IsNotSerialized || f.IsInitOnly || (!engineType && !f.IsPublic))
                        continue;
                    f.SetValue(this, Remap(f.GetValue(original), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            var o = value as Object;
            if (o != null)
            {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : o;
            }
            var ev = value as Events.UnityEventBase;
            if (ev != null)
                return ev.Clone(map);
            var array = value as Array;
            if (array != null)
            {
                var copy = (Array)array.Clone();
                if (typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                {
                    for (int i = 0; i < copy.Length; i++)
                        copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            }
            var list = value as IList;
            if (list != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                    copy.Add(Remap(item, map));
                return copy;
            }
            // Any other reference value, such as an instance of a plain class or a dictionary,
            // ends up shared by the original and the copy. Unity instead deep-copies serializable
            // classes and leaves fields of types it cannot serialize at their defaults.
            return value;
        }
    }
}
