// Stand-in for the Unity engine: the listener list shared by the UnityEvent types.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal List<Delegate> listeners = new List<Delegate>();

        /// <summary>The copy an instantiated object gets: listeners on objects of the copied hierarchy call the copies.</summary>
        internal UnityEventBase Clone(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (var d in listeners)
            {
                var target = d.Target as Object;
                Object mapped;
                if (target != null && map.TryGetValue(target, out mapped))
                    copy.listeners.Add(Delegate.CreateDelegate(d.GetType(), mapped, d.Method));
                else
                    copy.listeners.Add(d);
            }
            return copy;
        }
    }
}
