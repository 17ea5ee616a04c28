// Stand-in for the Unity engine: the base of the project's scripts; messages are sent by Engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal bool activeAndAlive
        {
            get { return !destroyed && gameObject.activeInHierarchy; }
        }

        /// <summary>
        /// This starts even on an inactive object here; Unity logs an error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            Engine.Step(c);
            return c;
        }

        internal override void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Call(this, "Awake");
            }
            if (enabled && !destroyed && gameObject.activeInHierarchy)
                Engine.Call(this, "OnEnable");
        }

        internal override void Deactivate()
        {
            if (enabled && awoken)
                Engine.Call(this, "OnDisable");
            foreach (var c in coroutines)
                c.finished = true;
            coroutines.Clear();
        }

        internal override void EnabledChanged(bool value)
        {
            if (!awoken)
                return;
            Engine.Call(this, value ? "OnEnable" : "OnDisable");
        }

        internal override void SendDestroy()
        {
            foreach (var c in coroutines)
                c.finished = true;
            coroutines.Clear();
            if (awoken)
                Engine.Call(this, "OnDestroy");
        }
    }
}
