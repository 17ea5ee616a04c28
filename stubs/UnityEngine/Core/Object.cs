// Stand-in for the Unity engine: the base of every engine object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string m_Name = "";

        public Object()
        {
            if (!(this is GameObject) && !(this is Component))
                Engine.AddAsset(this);
        }

        public string name
        {
            get
            {
                var c = this as Component;
                return c != null && c.gameObject != null ? c.gameObject.name : m_Name;
            }
            set
            {
                var c = this as Component;
                if (c != null && c.gameObject != null)
                    c.gameObject.name = value;
                else
                    m_Name = value;
            }
        }

        static bool IsNull(Object o)
        {
            return (object)o == null || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (other != null && (object)o == null)
                return false;
            return this == o;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
                Engine.ScheduleDestroy(obj);
        }

        public static void DestroyObject(Object obj)
        {
            Destroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
                obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        /// <summary>
        /// A null original throws NullReferenceException here; Unity throws ArgumentException.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            var c = original as Component;
            if (c != null)
            {
                var map = new Dictionary<Object, Object>();
                GameObject.CloneHierarchy(c.gameObject, map);
                return map[c];
            }
            var go = original as GameObject;
            if (go != null)
                return GameObject.CloneHierarchy(go, new Dictionary<Object, Object>());
            var copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A copy of an asset (not a scene object); each asset class copies its own data.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            Engine.AddAsset(copy);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType(typeof(T));
            return all.Length > 0 ? (T)all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return (T[])FindObjectsOfType(typeof(T));
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Find(type, false);
        }

        /// <summary>Live objects of a type: scene objects (only active ones unless includeInactive) and assets.</summary>
        internal static Object[] Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var go in Engine.gameObjects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy))
                    continue;
                if (type.IsInstanceOfType(go))
                    found.Add(go);
                foreach (var c in go.components)
                {
                    if (type.IsInstanceOfType(c))
                        found.Add(c);
                }
            }
            // Assets are included here, but Unity's FindObjectsOfType returns no assets.
            foreach (var r in Engine.assets.ToArray())
            {
                var o = r.Target as Object;
                if (o != null && !o.destroyed && type.IsInstanceOfType(o))
                    found.Add(o);
            }
            var result = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++)
                result.SetValue(found[i], i);
            return (Object[])result;
        }
    }
}
