// Stand-in for the Unity engine's player loop, written for this project: object registry, the
// engine's messages in its order (Awake, OnEnable, Start, Update, LateUpdate, OnDisable), coroutines,
// Invoke, deferred Destroy, Instantiate with reference remapping, scene loading and the pointer.
// The example drives it frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new();
        static readonly List<Object> destroyQueue = new();
        static readonly List<MonoBehaviour> startQueue = new();
        static readonly List<(MonoBehaviour target, string method, float at)> invokes = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static long serial;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;
        static GameObject pressed;
        static bool wasDown;

        /// <summary>True while a scene is being built: objects made then wake when the build ends.</summary>
        public static bool Building;
        /// <summary>Raised every frame on the main thread, before Start and Update (the network client listens).</summary>
        public static event Action PreUpdate;
        /// <summary>A scene load was asked for and has not happened yet.</summary>
        public static bool LoadPending => SceneManager.pending != null;

        internal static long NextSerial() => ++serial;
        internal static void Register(GameObject go) { if (!go.isAsset) objects.Add(go); }

        /// <summary>Every live scene and DontDestroyOnLoad object, active or not; prefabs excluded.</summary>
        public static IEnumerable<GameObject> SceneObjects => objects.Where(o => !o.destroyed).ToArray();

        /// <summary>Takes an object the example built out of the scene: it becomes a prefab asset.</summary>
        public static GameObject Prefab(GameObject go)
        {
            void Mark(GameObject g) { g.isAsset = true; objects.Remove(g); foreach (var c in g.transform.children) Mark(c.gameObject); }
            Mark(go);
            return go;
        }

        // ---------------------------------------------------------------- messages

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return methods[(type, name)] = m;
        }

        /// <summary>Calls a message on one script; an exception is printed and the frame goes on.</summary>
        public static object Call(MonoBehaviour target, string name, params object[] args)
        {
            var m = Method(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var result = m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
                if (result is IEnumerator routine && name == "Start") target.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        /// <summary>Sends a message to every script on a GameObject, disabled ones included.</summary>
        public static void Send(GameObject go, string name, params object[] args)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>()) if (!mb.destroyed) Call(mb, name, args);
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || mb.destroyed) return;
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            if (mb.enabled && !mb.live && mb.gameObject.activeInHierarchy && !mb.destroyed)
            {
                mb.live = true;
                if (!mb.started && !mb.startQueued) { mb.startQueued = true; startQueue.Add(mb); }
                Call(mb, "OnEnable");
            }
        }

        internal static void Sleep(MonoBehaviour mb, bool deactivated)
        {
            if (deactivated) mb.StopAllCoroutines();
            if (!mb.live) return;
            mb.live = false;
            Call(mb, "OnDisable");
        }

        internal static void Activate(GameObject go)
        {
            if (Building || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) { if (!go.activeInHierarchy) return; Wake(c); }
            foreach (var child in go.transform.children.ToArray()) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb) Sleep(mb, true);
                else if (c is Rigidbody body) body.velocity = Vector3.zero;   // the body leaves the physics scene
            foreach (var child in go.transform.children.ToArray()) Deactivate(child.gameObject);
        }

        // ---------------------------------------------------------------- coroutines and Invoke

        internal static void Step(Coroutine c)
        {
            while (c.stack.Count > 0 && !c.done)
            {
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; break; }
                if (c.done) break;
                if (!moved) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.Wait(top.Current);
                return;
            }
            c.done = true;
        }

        internal static void Schedule(MonoBehaviour target, string method, float delay) =>
            invokes.Add((target, method, Time.time + delay));
        internal static void Unschedule(MonoBehaviour target, string method = null) =>
            invokes.RemoveAll(i => i.target == target && (method == null || i.method == method));

        // ---------------------------------------------------------------- destroy and clone

        internal static void QueueDestroy(Object obj) { if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj); }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            // No OnDestroy is sent here, either to the scripts of a destroyed object or to a
            // destroyed script; Unity sends OnDestroy to each such script whose object had been
            // active.
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go);
                void Kill(GameObject g)
                {
                    g.destroyed = true;
                    foreach (var c in g.components) c.destroyed = true;
                    foreach (var child in g.transform.children) Kill(child.gameObject);
                    objects.Remove(g);
                }
                Kill(go);
                go.transform.parentTransform?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) Sleep(mb, true);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        internal static T Clone<T>(T original, Vector3? position, Quaternion? rotation, Transform parent, bool worldSpace) where T : Object
        {
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null) return (T)CloneAsset(original);
            var map = new Dictionary<Object, Object>();
            bool wasBuilding = Building;
            Building = true;
            var copy = CloneTree(sourceGo, map);
            foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
            copy.name = sourceGo.name + "(Clone)";
            copy.transform.localPosition = sourceGo.transform.localPosition;
            copy.transform.localRotation = sourceGo.transform.localRotation;
            copy.transform.localScale = sourceGo.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, worldSpace || position.HasValue);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            Building = wasBuilding;
            Activate(copy);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.layer = source.layer; go.tag = source.tag; go.activeSelfFlag = source.activeSelfFlag; go.hideFlags = source.hideFlags;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source.components)
                if (c is not Transform)
                {
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    go.Attach(nc);
                    map[c] = nc;
                }
            foreach (var child in source.transform.children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentTransform = go.transform;
                go.transform.children.Add(cc.transform);
                cc.transform.localPosition = child.localPosition;
                cc.transform.localRotation = child.localRotation;
                cc.transform.localScale = child.localScale;
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>Copies what the engine would serialize: a script's public and [SerializeField] fields, an
        /// engine component's own fields; references inside the copied hierarchy point at the copy's parts.</summary>
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is GameObject || from is Transform) return;
            bool engineType = from.GetType().Assembly == typeof(Engine).Assembly;
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                bool engineField = t.Assembly == typeof(Engine).Assembly;
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engineField && !engineType && (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null || !Serializable(f.FieldType))) continue;
                    if (engineField && t == typeof(MonoBehaviour)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || t.Assembly == typeof(Engine).Assembly || t.IsSerializable;
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) nl.Add(CopyValue(item, map));
                    return nl;
                case Events.UnityEventBase e: return e.Copy();
                // An instance of a [Serializable] class is shared with the original here; Unity's
                // Instantiate gives the copy its own instance.
                default: return value;
            }
        }

        // ---------------------------------------------------------------- the frame

        /// <summary>Runs one frame: time, scene load, network, Start, physics, pointer, Update, coroutines,
        /// Invoke, LateUpdate, tweens, then the destroys asked for during the frame.</summary>
        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            // A frame's step is capped at 0.1 s here; Unity caps Time.deltaTime at
            // Time.maximumDeltaTime, a third of a second by default.
            float dt = Math.Min((float)(now - lastFrame), 0.1f);
            lastFrame = now;
            Time.Advance(dt);

            if (SceneManager.pending != null) SceneManager.LoadNow();
            PreUpdate?.Invoke();

            var starting = startQueue.ToArray();
            startQueue.Clear();
            foreach (var mb in starting)
            {
                if (mb.destroyed) continue;
                if (!mb.live) { startQueue.Add(mb); continue; }
                mb.started = true;
                Call(mb, "Start");
            }

            Physics.Simulate();
            Pointer();

            var live = objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<MonoBehaviour>()
                              .Where(m => m.live && m.started).ToArray();
            foreach (var mb in live) if (mb.live) Call(mb, "Update");

            foreach (var inv in invokes.Where(i => i.at <= Time.time).ToArray())
            {
                // One cancelled by an earlier call in this frame is no longer listed and does not run.
                if (invokes.Remove(inv) && !inv.target.destroyed) Call(inv.target, inv.method);
            }
            foreach (var mb in objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToArray())
                foreach (var c in mb.coroutines.ToArray())
                {
                    if (c.done || mb.destroyed) { mb.coroutines.Remove(c); continue; }
                    if (c.Ready()) Step(c);
                    if (c.done) mb.coroutines.Remove(c);
                }

            foreach (var mb in live) if (mb.live) Call(mb, "LateUpdate");
            LeanTween.Update();

            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        // ---------------------------------------------------------------- scenes

        internal static void UnloadScene()
        {
            foreach (var go in objects.Where(o => o.transform.parent is null && !o.persistent).ToArray()) DestroyNow(go);
            foreach (var mb in startQueue.Where(m => m.destroyed).ToArray()) startQueue.Remove(mb);
            invokes.RemoveAll(i => i.target.destroyed);
        }

        internal static void WakeScene(IEnumerable<GameObject> built)
        {
            foreach (var go in built.Where(o => o.transform.parent is null).ToArray()) Activate(go);
        }

        internal static GameObject[] Objects => objects.ToArray();

        // ---------------------------------------------------------------- the pointer

        /// <summary>Sets the pointer for the next frame: its screen position and whether the button is down.</summary>
        public static void SetPointer(Vector3 position, bool down) { Input.mouse = position; Input.button = down; }

        static void Pointer()
        {
            if (Input.button && !wasDown)
            {
                pressed = null;
                var cam = Camera.main;
                if (cam && Physics.Cast(cam.ScreenPointToRay(Input.mouse), float.MaxValue, ~0, true, out var hit))
                    pressed = hit.collider.gameObject;
                if (pressed) Send(pressed, "OnMouseDown");
            }
            else if (!Input.button && wasDown && pressed)
            {
                // Only OnMouseDown and OnMouseUp are sent here; Unity also sends OnMouseDrag while
                // the button is held, OnMouseUpAsButton, and OnMouseEnter, OnMouseOver and
                // OnMouseExit.
                Send(pressed, "OnMouseUp");
                pressed = null;
            }
            wasDown = Input.button;
        }

        /// <summary>The UI's pointer-down handlers of an object (a press on it).</summary>
        public static void PointerDown(GameObject go)
        {
            // Handlers on disabled scripts are called here too, and parents are not asked. Unity's
            // event system skips components that are not active and enabled, and passes the press
            // up to the nearest parent that has a handler.
            foreach (var h in go.GetComponents<IPointerDownHandler>()) Guard(() => h.OnPointerDown(new PointerEventData()));
        }

        /// <summary>The UI's pointer-up handlers of an object, then its button's click.</summary>
        public static void PointerUp(GameObject go)
        {
            foreach (var h in go.GetComponents<IPointerUpHandler>()) Guard(() => h.OnPointerUp(new PointerEventData()));
            var b = go.GetComponent<UI.Button>();
            if (b && b.interactable && b.isActiveAndEnabled) Guard(b.onClick.Invoke);
        }

        public static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
