// Plain stand-in for the Unity engine's player loop: lifecycle messages, coroutines, Invoke, async continuations,
// Destroy and scene loads. Unity has no such public class; the host and the tests step the loop through it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly List<(Object target, float time)> destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly UnitySynchronizationContext context = new UnitySynchronizationContext();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static string pendingScene;

        /// <summary>The objects at the top of the hierarchy, in the order they were made.</summary>
        public static GameObject[] Roots => objects.Where(o => o.transform.parent == null).ToArray();

        /// <summary>Set by Application.Quit(); the host stops its loop when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Runs one frame: scene load, async continuations, Start, Update, Invoke, coroutines, Destroy.</summary>
        public static void Step(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            // deltaTime is used as given, with no cap; Unity clamps it to Time.maximumDeltaTime, a
            // third of a second by default.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            if (pendingScene != null) LoadPendingScene();
            context.Run();
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || mb.started || !mb.awoken || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                if (Call(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
            }
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
            }
            foreach (var invoke in invokes.Where(i => i.time <= Time.time).ToArray())
            {
                invokes.Remove(invoke);
                // An owner without the named method is skipped silently here; Unity logs an error
                // when an Invoke finds no such method.
                if (!invoke.owner.destroyed) Call(invoke.owner, invoke.method);
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.owner.destroyed) c.done = true;
                if (c.done || c.startFrame == Time.frameCount || Time.time < c.resumeAt) continue;
                if (c.waitingOn is Coroutine other && !other.done) continue;
                if (c.waitingOn is AsyncOperation operation && !operation.isDone) continue;
                c.waitingOn = null;
                Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var entry in destroyQueue.Where(d => d.time <= Time.time).ToArray())
            {
                destroyQueue.Remove(entry);
                DestroyNow(entry.target);
            }
        }

        /// <summary>Runs frames in real time for up to the given seconds, or until the condition holds; true if it held.</summary>
        public static bool RunFor(float seconds, Func<bool> until = null)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            double last = clock.Elapsed.TotalSeconds;
            while (true)
            {
                if (until != null && until()) return true;
                double now = clock.Elapsed.TotalSeconds;
                if (now >= end) return false;
                Thread.Sleep(10);
                now = clock.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
            }
        }

        /// <summary>Sends OnApplicationQuit to every behaviour, as Unity does when the player quits.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray()) Call(mb, "OnApplicationQuit");
        }

        /// <summary>Destroys every object at once and clears the loop: a fresh start, as a new run of the player.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.Where(o => o.transform.parent == null).ToArray()) DestroyNow(go);
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            pendingScene = null;
            QuitRequested = false;
            context.Run();
            Time.time = 0f;
            Time.frameCount = 0;
            PlayerPrefs.Forget();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        internal static void LoadScene(string sceneName) => pendingScene = sceneName;

        private static void LoadPendingScene()
        {
            string sceneName = pendingScene;
            pendingScene = null;
            foreach (GameObject go in objects.Where(o => o.transform.parent == null && !o.dontDestroyOnLoad).ToArray()) DestroyNow(go);
            SceneManagement.SceneManager.RaiseSceneLoaded(sceneName);
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = go;
            go.components.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            return c;
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy && !mb.onEnableCalled)
            {
                mb.onEnableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (!mb.awoken) Wake(mb);
                else if (mb.enabled && !mb.onEnableCalled && !mb.destroyed)
                {
                    mb.onEnableCalled = true;
                    Call(mb, "OnEnable");
                }
            }
            foreach (Transform child in go.transform) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
            {
                foreach (Coroutine c in coroutines.Where(c => c.owner == (object)mb)) c.done = true;
                if (!mb.onEnableCalled) continue;
                mb.onEnableCalled = false;
                Call(mb, "OnDisable");
            }
            foreach (Transform child in go.transform) Deactivate(child.gameObject);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.gameObject.activeInHierarchy) return;
            if (!mb.awoken) { Wake(mb); return; }
            if (mb.enabled == mb.onEnableCalled) return;
            mb.onEnableCalled = mb.enabled;
            Call(mb, mb.enabled ? "OnEnable" : "OnDisable");
        }

        internal static void ScheduleDestroy(Object target, float delay) => destroyQueue.Add((target, Time.time + delay));

        private static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.Detach();
                objects.Remove(go);
                go.destroyed = true;
            }
            else if (target is Transform t)
            {
                // Destroying a Transform takes its whole GameObject here; Unity refuses to destroy
                // a Transform and logs an error instead.
                DestroyNow(t.gameObject);
            }
            else if (target is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else
            {
                target.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.onEnableCalled)
                {
                    mb.onEnableCalled = false;
                    Call(mb, "OnDisable");
                }
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
                invokes.RemoveAll(i => i.owner == (object)mb);
                foreach (Coroutine co in coroutines.Where(co => co.owner == (object)mb)) co.done = true;
            }
            c.destroyed = true;
        }

        internal static object Call(MonoBehaviour mb, string name)
        {
            MethodInfo method = FindMethod(mb.GetType(), name);
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, startFrame = Time.frameCount };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        c.resumeAt = Time.time + wait.seconds;
                        return;
                    case Coroutine _:
                    case AsyncOperation _:
                        c.waitingOn = top.Current;
                        return;
                    default:
                        return;
                }
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in coroutines)
            {
                if (c.owner == (object)owner && (routine == null || c.stack.Contains(routine))) c.done = true;
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay) => invokes.Add((owner, method, Time.time + delay));

        /// <summary>Instantiate: copies the object tree with its components and their serialized fields,
        /// pointing references inside the tree at the copies.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component).ToArray()) CopyFields((Component)pair.Key, (Component)pair.Value, map);
            copy.active = false;
            copy.transform.SetParent(parent, false);
            copy.SetActive(source.active);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { active = false };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyFrom(source.transform);
            foreach (Component c in source.components.Where(c => !(c is Transform) && !c.destroyed))
            {
                map[c] = CreateComponent(copy, c.GetType());
            }
            foreach (Transform child in source.transform)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.active = child.gameObject.active;
            }
            copy.active = source.active;
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Engine).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engineType && !JsonUtility.IsSerializedField(f)) continue;
                    object value = f.GetValue(from);
                    // UnityEvent fields start empty in the copy, while Unity's Instantiate carries
                    // their persistent listeners over.
                    if (value is Events.UnityEventBase) value = Activator.CreateInstance(f.FieldType);
                    else if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value is IList list && list.Cast<object>().Any(e => e is Object eo && map.ContainsKey(eo)))
                    {
                        var copy = (IList)(value is Array a ? Array.CreateInstance(a.GetType().GetElementType(), a.Length) : Activator.CreateInstance(value.GetType()));
                        for (int i = 0; i < list.Count; i++)
                        {
                            object e = list[i] is Object eo && map.TryGetValue(eo, out Object em) ? em : list[i];
                            if (copy is Array) copy[i] = e; else copy.Add(e);
                        }
                        value = copy;
                    }
                    f.SetValue(to, value);
                }
            }
        }

        /// <summary>Unity's UnitySynchronizationContext: await continuations come back to the loop's thread.</summary>
        private sealed class UnitySynchronizationContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Run()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        internal int startFrame;
        internal float resumeAt;
        internal object waitingOn;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => predicate();
    }

    /// <summary>
    /// Only isDone is offered, set once through Finish; Unity's AsyncOperation also has progress,
    /// priority, allowSceneActivation and a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool finished;

        public bool isDone => finished;

        internal void Finish() => finished = true;
    }
}
