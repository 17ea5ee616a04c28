// Stand-in for the Unity engine: the player's scene and frame loop, driven by the start program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class Engine
    {
        public static float FrameTime = 1f / 30f;
        /// <summary>When set, each frame lasts at least FrameTime of real time, as a player's frames do,
        /// so downloads and worker threads move on while frames run.</summary>
        public static bool RealTime;
        public static TextWriter Log = Console.Out;
        public static bool QuitRequested { get; internal set; }

        internal const float FixedDeltaTime = 0.02f;

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<WeakReference> assets = new List<WeakReference>();
        static readonly List<Object> pendingDestroys = new List<Object>();
        static readonly Dictionary<string, MethodInfo> messageCache = new Dictionary<string, MethodInfo>();
        static Action sceneBuild;
        static bool levelLoadPending;
        static float fixedTimeLeft;
        static bool quitSent;
        static readonly System.Diagnostics.Stopwatch frameClock = new System.Diagnostics.Stopwatch();

        public static void LoadScene(Action build)
        {
            sceneBuild = build;
            levelLoadPending = false;
            DestroyScene();
            build();
        }

        public static void Frame()
        {
            if (RealTime && frameClock.IsRunning)
            {
                int left = (int)(FrameTime * 1000 - frameClock.ElapsedMilliseconds);
                if (left > 0)
                    System.Threading.Thread.Sleep(left);
            }
            frameClock.Restart();
            Time.BeginFrame(FrameTime);
            Input.BeginFrame();

            foreach (var b in Behaviours(false))
            {
                if (!b.started && b.enabled && b.activeAndAlive)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }

            fixedTimeLeft += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            // Every due step runs here with no cap; Unity limits catch-up by
            // Time.maximumDeltaTime.
            while (fixedTimeLeft >= FixedDeltaTime)
            {
                fixedTimeLeft -= FixedDeltaTime;
                Time.deltaTime = FixedDeltaTime;
                SendToLive("FixedUpdate");
            }
            Time.deltaTime = frameDelta;

            UI.PointerInput.Process();
            SendToLive("Update");
            RunCoroutines();
            SendToLive("LateUpdate");

            RenderCameras();

            GUI.BeginFrame();
            // OnGUI runs once a frame here; Unity calls it once per GUI event, often several times
            // a frame.
            SendToLive("OnGUI");

            // Scheduled destroys happen after rendering and OnGUI here; Unity finishes them before
            // rendering.
            DestroyDue();
            SendQuit();
            if (levelLoadPending)
            {
                levelLoadPending = false;
                DestroyScene();
                if (sceneBuild != null)
                    sceneBuild();
            }
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames && !QuitRequested; i++)
                Frame();
            SendQuit();
        }

        /// <summary>Ends the scene as the player does on quitting: OnApplicationQuit, then OnDestroy of every object.</summary>
        public static void Quit()
        {
            QuitRequested = true;
            SendQuit();
            DestroyScene();
        }

        static void SendQuit()
        {
            if (QuitRequested && !quitSent)
            {
                quitSent = true;
                SendToAll("OnApplicationQuit", null);
            }
        }

        public static void Reset()
        {
            foreach (var go in gameObjects.ToArray())
                go.MarkDestroyed();
            gameObjects.Clear();
            assets.Clear();
            pendingDestroys.Clear();
            sceneBuild = null;
            levelLoadPending = false;
            fixedTimeLeft = 0f;
            QuitRequested = false;
            quitSent = false;
            FrameTime = 1f / 30f;
            RealTime = false;
            frameClock.Reset();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Application.Reset();
            GUI.BeginFrame();
            GUI.Reset();
            Resources.Root = null;
        }

        /// <summary>Delivers a message with one argument to every behaviour of the active scene.</summary>
        public static void SendToAll(string message, object arg)
        {
            foreach (var b in Behaviours(true))
            {
                if (b.activeAndAlive)
                    SendMessageTo(b, message, arg, true);
            }
        }

        public static void DumpScene(TextWriter w)
        {
            foreach (var go in gameObjects.ToArray())
            {
                if (go.transform.parent == null)
                    Dump(w, go.transform, 0);
            }
            foreach (var line in GUI.shown)
                w.WriteLine("GUI " + line);
        }

        static void Dump(TextWriter w, Transform t, int depth)
        {
            var go = t.gameObject;
            var sb = new StringBuilder();
            sb.Append(' ', depth * 2);
            sb.Append(go.name);
            sb.Append(go.activeSelf ? " [active]" : " [inactive]");
            sb.Append(" pos=").Append(t.localPosition);
            sb.Append(" rot=").Append(t.localRotation);
            sb.Append(" scale=").Append(t.localScale);
            var comps = new List<string>();
            foreach (var c in go.components)
            {
                if (c is Transform && !(c.GetType().IsSubclassOf(typeof(Transform))))
                    continue;
                string s = c.GetType().Name;
                var mf = c as MeshFilter;
                if (mf != null && mf.sharedMesh != null)
                    s += "(" + mf.sharedMesh.vertexCount + " vertices, " + mf.sharedMesh.TriangleIndexCount() / 3 + " triangles)";
                var smr = c as SkinnedMeshRenderer;
                if (smr != null && smr.sharedMesh != null)
                    s += "(" + smr.sharedMesh.vertexCount + " vertices, " + smr.sharedMesh.TriangleIndexCount() / 3 + " triangles)";
                var text = c.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (text != null && text.PropertyType == typeof(string) && text.CanRead)
                {
                    object v = null;
                    try { v = text.GetValue(c, null); } catch (Exception) { }
                    if (v != null)
                        s += "(text \"" + ((string)v).Replace("\n", "\\n") + "\")";
                }
                comps.Add(s);
            }
            if (comps.Count > 0)
                sb.Append(" {").Append(string.Join(", ", comps.ToArray())).Append('}');
            w.WriteLine(sb.ToString());
            foreach (var child in t.children.ToArray())
                Dump(w, child, depth + 1);
        }

        internal static void RequestLevelLoad()
        {
            levelLoadPending = true;
        }

        internal static void AddAsset(Object o)
        {
            if (assets.Count > 1024 && assets.Count % 1024 == 0)
                assets.RemoveAll(r => !r.IsAlive);
            assets.Add(new WeakReference(o));
        }

        internal static void ScheduleDestroy(Object o)
        {
            pendingDestroys.Add(o);
        }

        static void DestroyDue()
        {
            var due = pendingDestroys.ToArray();
            pendingDestroys.Clear();
            foreach (var o in due)
            {
                if (o != null)
                    o.DestroyNow();
            }
        }

        static void DestroyScene()
        {
            pendingDestroys.Clear();
            foreach (var go in gameObjects.ToArray())
            {
                if (go != null && go.transform.parent == null)
                    go.DestroyNow();
            }
        }

        static void RenderCameras()
        {
            foreach (var cam in Camera.allCameras)
            {
                if (cam == null || !cam.enabled || !cam.gameObject.activeInHierarchy)
                    continue;
                foreach (var c in cam.gameObject.components.ToArray())
                {
                    var b = c as MonoBehaviour;
                    if (b != null && b.started && b.enabled && b.activeAndAlive)
                        Call(b, "OnPostRender");
                }
                var src = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0);
                foreach (var c in cam.gameObject.components.ToArray())
                {
                    var b = c as MonoBehaviour;
                    if (b != null && b.started && b.enabled && b.activeAndAlive)
                    {
                        var m = FindMessage(b.GetType(), "OnRenderImage", 2);
                        if (m != null)
                            Invoke(b, m, new object[] { src, cam.targetTexture });
                    }
                }
            }
        }

        static void RunCoroutines()
        {
            int frame = Time.frameCount;
            foreach (var b in Behaviours(true))
            {
                if (b.coroutines.Count == 0)
                    continue;
                foreach (var c in b.coroutines.ToArray())
                {
                    if (!c.finished && b.activeAndAlive && Ready(c, frame))
                        Step(c);
                }
                b.coroutines.RemoveAll(c => c.finished);
            }
        }

        static bool Ready(Coroutine c, int frame)
        {
            if (c.waitFrame >= frame)
                return false;
            var co = c.wait as Coroutine;
            if (co != null)
                return co.finished;
            if (c.wait != null)
            {
                var p = c.wait.GetType().GetProperty("isDone", BindingFlags.Instance | BindingFlags.Public);
                if (p != null && p.PropertyType == typeof(bool))
                    return (bool)p.GetValue(c.wait, null);
            }
            return true;
        }

        internal static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    c.finished = true;
                    c.stack.Clear();
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    continue;
                }
                var nested = top.Current as IEnumerator;
                if (nested != null)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.wait = top.Current;
                c.waitFrame = Time.frameCount;
                return;
            }
            c.finished = true;
        }

        /// <summary>Behaviours of the scene in creation order; only those on active objects unless all.</summary>
        static List<MonoBehaviour> Behaviours(bool all)
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in gameObjects.ToArray())
            {
                if (!all && !go.activeInHierarchy)
                    continue;
                foreach (var c in go.components)
                {
                    var b = c as MonoBehaviour;
                    if (b != null)
                        list.Add(b);
                }
            }
            return list;
        }

        static void SendToLive(string message)
        {
            foreach (var b in Behaviours(false))
            {
                if (b.started && b.enabled && b.activeAndAlive)
                    Call(b, message);
            }
        }

        /// <summary>Calls a message without arguments if the behaviour's class declares it.</summary>
        internal static void Call(MonoBehaviour b, string message)
        {
            var m = FindMessage(b.GetType(), message, 0);
            if (m != null)
                Invoke(b, m, null);
        }

        /// <summary>Calls every method of that name taking 0 or 1 argument; false when there is none.</summary>
        internal static bool SendMessageTo(MonoBehaviour b, string message, object arg, bool hasArg)
        {
            var m = hasArg ? FindMessage(b.GetType(), message, 1) : null;
            if (m != null && (arg == null ? !m.GetParameters()[0].ParameterType.IsValueType : m.GetParameters()[0].ParameterType.IsInstanceOfType(arg)))
            {
                Invoke(b, m, new object[] { arg });
                return true;
            }
            m = FindMessage(b.GetType(), message, 0);
            if (m != null)
            {
                Invoke(b, m, null);
                return true;
            }
            if (!hasArg)
            {
                m = FindMessage(b.GetType(), message, 1);
                if (m != null)
                {
                    var pt = m.GetParameters()[0].ParameterType;
                    Invoke(b, m, new object[] { pt.IsValueType ? Activator.CreateInstance(pt) : null });
                    return true;
                }
            }
            return false;
        }

        static MethodInfo FindMessage(Type type, string name, int argCount)
        {
            string key = type.AssemblyQualifiedName + ":" + name + ":" + argCount;
            MethodInfo found;
            if (messageCache.TryGetValue(key, out found))
                return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                }
            }
            messageCache[key] = found;
            return found;
        }

        static void Invoke(MonoBehaviour b, MethodInfo m, object[] args)
        {
            object result;
            try
            {
                result = m.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
                return;
            }
            var routine = result as IEnumerator;
            if (routine != null)
                b.StartCoroutine(routine);
        }

        internal static void LogException(Exception e)
        {
            string line = "Exception: " + e.GetType().FullName + ": " + e.Message;
            var frames = new System.Diagnostics.StackTrace(e, false).GetFrames();
            if (frames != null && frames.Length > 0 && frames[0].GetMethod() != null)
            {
                var m = frames[0].GetMethod();
                line += Environment.NewLine + "  at " + (m.DeclaringType != null ? m.DeclaringType.FullName + "." : "") + m.Name;
            }
            Log.WriteLine(line);
        }
    }
}
