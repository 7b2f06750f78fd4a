// Stand-in for the Unity engine: the host drives the frame loop, scenes and input through this class.
//
// Host API
//   Engine.RegisterScene(string name, Action build)  build settings, in order (buildIndex = order).
//       build() creates the scene's objects (new GameObject(..), AddComponent, prefabs...) while that
//       scene is the one being loaded; their Awake/OnEnable run once build() returns, then sceneLoaded.
//       No scene is loaded by itself: call SceneManager.LoadScene(name) then Engine.Tick.
//   Engine.CreatePrefab(string name) -> GameObject in no scene (a prefab asset). Give it children by
//       new GameObject(..) + transform.SetParent(prefab.transform, false) BEFORE adding components
//       to them; nothing on a prefab gets Awake/OnEnable/Start/Update until Instantiate clones it.
//   Engine.Tick(float deltaTime)  one frame: Time, input, pending scene loads, Start, FixedUpdate
//       steps (each followed by Physics.Simulate and Physics2D.Simulate), Update, Invoke timers,
//       coroutines, LateUpdate, OnGUI, WaitForEndOfFrame coroutines, Destroy at the end of the frame.
//   Engine.Quit()  OnApplicationQuit to all, then every scene is torn down (OnDisable/OnDestroy).
//   Engine.Pause(bool paused)  OnApplicationPause.
//   Engine.PressKey(KeyCode) (down next frame, held until ReleaseKey), Engine.ReleaseKey(KeyCode),
//       Engine.SetTouches(params Touch[]) (for the next frame only unless set again).
//   Settings: DataPath (Application.persistentDataPath), Version, Identifier, ScreenWidth/Height,
//       Layers (32 names for LayerMask), SortingLayers, LogToConsole (Debug output to the console).
//   Engine.GUIText  the text that GUI.Box drew in the latest OnGUI pass (null for none).
// Script messages are found by reflection (any visibility, cached per type); exceptions thrown by
// them are logged with Debug.LogException and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Like Unity's, the main thread's SynchronizationContext runs what other threads post to it each frame.
    sealed class MainThreadContext : System.Threading.SynchronizationContext
    {
        static readonly MainThreadContext instance = new MainThreadContext();
        readonly System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)> posted = new System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)>();
        public override void Post(System.Threading.SendOrPostCallback d, object state) => posted.Enqueue((d, state));
        internal static void Pump()
        {
            if (Current != instance) SetSynchronizationContext(instance);
            while (instance.posted.TryDequeue(out var item)) Engine.Guard(() => item.Item1(item.Item2));
        }
    }

    public static class Engine
    {
        public static string DataPath = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
        public static string Version = "1.0";
        public static string Identifier = "com.example.game";
        public static int ScreenWidth = 1280, ScreenHeight = 720;
        public static bool LogToConsole = true;
        public static string GUIText { get; internal set; }
        public static readonly string[] Layers = new string[32];
        public static readonly List<string> SortingLayers = new List<string> { "Default" };

        static Engine() { Layers[0] = "Default"; Layers[1] = "TransparentFX"; Layers[2] = "Ignore Raycast"; Layers[4] = "Water"; Layers[5] = "UI"; }

        internal static readonly List<(string name, Action build)> buildScenes = new List<(string, Action)>();
        public static void RegisterScene(string name, Action build) => buildScenes.Add((name, build));
        public static GameObject CreatePrefab(string name) => GameObject.Create(name, null, false);

        public static void PressKey(KeyCode key) { lock (Input.gate) { Input.held.Add(key); Input.pendingDown.Add(key); } }
        public static void ReleaseKey(KeyCode key) { lock (Input.gate) { if (Input.held.Remove(key)) Input.pendingUp.Add(key); } }
        public static void SetTouches(params Touch[] touches) { lock (Input.gate) Input.pendingTouches = touches; }

        // ---- frame loop ----
        static int fixedSteps;
        enum Phase { Fixed, Update, EndOfFrame }

        public static void Tick(float deltaTime)
        {
            if (deltaTime < 0) deltaTime = 0;
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTimeD += deltaTime;
            Time.frameDelta = Math.Min(deltaTime * Time.timeScale, Time.maximumDeltaTime);
            Time.timeD += Time.frameDelta;
            Input.BeginFrame();
            MainThreadContext.Pump();
            SceneManager.ProcessRequests();
            RunStarts();
            float fdt = Time.fixedDeltaTime;
            while (fdt > 0 && Time.fixedTimeD + fdt <= Time.timeD + 1e-6)
            {
                Time.fixedTimeD += fdt;
                Time.inFixedStep = true;
                try
                {
                    ForEachLive("FixedUpdate");
                    Guard(() => Physics.Simulate(fdt));
                    Guard(() => Physics2D.Simulate(fdt));
                    fixedSteps++;
                    ResumeCoroutines(Phase.Fixed);
                }
                finally { Time.inFixedStep = false; }
            }
            RunStarts();
            ForEachLive("Update");
            RunInvokes();
            ResumeCoroutines(Phase.Update);
            ForEachLive("LateUpdate");
            GUIText = null;
            ForEachLive("OnGUI");
            ResumeCoroutines(Phase.EndOfFrame);
            ProcessDestroys();
        }

        public static void Quit()
        {
            foreach (var mb in AllBehaviours()) if (mb.awoken && mb.m_GO.activeInHierarchy) Send(mb, "OnApplicationQuit");
            SceneManager.UnloadAll();
        }
        public static void Pause(bool paused) { foreach (var mb in AllBehaviours()) if (mb.awoken && mb.m_GO.activeInHierarchy) Send(mb, "OnApplicationPause", paused); }

        internal static void Guard(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        // ---- messages ----
        static readonly Dictionary<(Type, string, bool), (MethodInfo, int)> methods = new Dictionary<(Type, string, bool), (MethodInfo, int)>();
        static (MethodInfo method, int args) FindMethod(Type type, string name, bool hasArg)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name, hasArg), out var found)) return found;
                for (var t = type; found.Item1 == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        int n = m.GetParameters().Length;
                        if (n > 1) continue;
                        if (found.Item1 == null || n == (hasArg ? 1 : 0)) found = (m, n);
                    }
                return methods[(type, name, hasArg)] = found;
            }
        }
        // Calls a script message if the object has it; returns whether it had one.
        internal static bool Send(Object target, string message, object arg = null) => Send(target, message, arg, arg != null);
        static bool Send(Object target, string message, object arg, bool hasArg)
        {
            var (m, n) = FindMethod(target.GetType(), message, hasArg);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, n == 0 ? null : new[] { arg }, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (Exception e) { Debug.LogException(e); }
            return true;
        }
        internal static void SendMessage(GameObject go, string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            if (go.activeInHierarchy)
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Enabled && !mb.destroyed && Send(mb, methodName, value, value != null)) any = true;
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- lifecycle ----
        [ThreadStatic] internal static GameObject constructingFor;
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        static bool IsLive(GameObject go) => !go.destroyed && !go.dying && go.owner != null && go.owner.isLoaded && go.activeInHierarchy;

        internal static void Refresh(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var c in go.components.ToArray()) RefreshComponent(c);
            foreach (var t in go.m_Transform.m_Children.ToArray()) Refresh(t.m_GO);
        }
        internal static void RefreshComponent(Component c)
        {
            if (c.destroyed || !(c is MonoBehaviour mb)) return;
            var go = c.m_GO;
            if (!IsLive(go) || c.dying) { if (mb.enabledState) Disable(mb); return; }
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.destroyed || mb.dying || !IsLive(go)) return;
            }
            if (mb.m_Enabled && !mb.enabledState) { mb.enabledState = true; live.Add(mb); Send(mb, "OnEnable"); }
            else if (!mb.m_Enabled && mb.enabledState) Disable(mb);
        }
        static void Disable(MonoBehaviour mb)
        {
            mb.enabledState = false;
            live.Remove(mb);
            Send(mb, "OnDisable");
            if (mb.dying || !mb.m_GO.activeInHierarchy) StopCoroutines(mb, c => true);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.destroyed) return null;
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform)) return go.m_Transform as RectTransform ?? ReplaceTransform(go);
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError("AddComponent: '" + type.Name + "' is not a component type that can be added."); return null; }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (t != null && !t.IsAbstract && go.GetComponent(t) is null) AddComponent(go, t);
            var c = NewComponent(type, go);
            RefreshComponent(c);
            return c;
        }
        static Component NewComponent(Type type, GameObject go)
        {
            var prev = constructingFor;
            constructingFor = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GO = go;
                go.components.Add(c);
                return c;
            }
            finally { constructingFor = prev; }
        }
        static RectTransform ReplaceTransform(GameObject go)
        {
            var old = go.m_Transform;
            var rt = new RectTransform { m_GO = go, m_Parent = old.m_Parent };
            rt.CopyFrom(old);
            rt.m_Children.AddRange(old.m_Children);
            foreach (var c in rt.m_Children) c.m_Parent = rt;
            if (!(old.m_Parent is null)) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            go.components[0] = rt;
            go.m_Transform = rt;
            old.destroyed = true;
            return rt;
        }

        static IEnumerable<MonoBehaviour> AllBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var g in AllObjects(true)) foreach (var c in g.components) if (c is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool any = false;
                foreach (var mb in live.ToArray())
                    if (mb.enabledState && !mb.started && !mb.destroyed) { mb.started = true; any = true; Send(mb, "Start"); }
                if (!any) break;
            }
        }
        static void ForEachLive(string message)
        {
            foreach (var mb in live.ToArray())
                if (mb.enabledState && mb.started && !mb.destroyed) Send(mb, message);
        }

        // ---- hierarchy and scenes ----
        internal static SceneData SceneForNewObject() => SceneManager.loading ?? SceneManager.active ?? SceneManager.CreateDefault();

        static void SetOwner(GameObject go, SceneData scene)
        {
            go.owner = scene;
            foreach (var t in go.m_Transform.m_Children) SetOwner(t.m_GO, scene);
        }

        internal static void SetParent(Transform t, Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(t.m_Parent, p) || t.destroyed) return;
            if (!(p is null) && p.IsChildOf(t)) { Debug.LogError("Cannot make '" + t.name + "' a child of itself or of its descendant."); return; }
            Vector3 wp = t.position, ws = t.lossyScale;
            Quaternion wr = t.rotation;
            var go = t.m_GO;
            if (t.m_Parent is null) go.owner?.roots.Remove(go); else t.m_Parent.m_Children.Remove(t);
            var scene = p is null ? go.owner : p.m_GO.owner;
            t.m_Parent = p;
            if (p is null) scene?.roots.Add(go); else p.m_Children.Add(t);
            SetOwner(go, scene);
            if (worldPositionStays)
            {
                t.position = wp;
                t.rotation = wr;
                if (!(p is null))
                {
                    var ps = p.lossyScale;
                    t.m_LocalScale = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
                }
                else t.m_LocalScale = ws;
            }
            Refresh(go);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.m_GO;
            if (go is null || go.destroyed) return;
            if (!(go.m_Transform.m_Parent is null)) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.owner?.roots.Remove(go);
            SceneManager.ddol.roots.Add(go);
            SetOwner(go, SceneManager.ddol);
            Refresh(go);
        }

        internal static List<GameObject> Subtree(GameObject go, bool includeInactive)
        {
            var list = new List<GameObject>();
            if (includeInactive || go.activeInHierarchy) Collect(go, includeInactive, list);
            return list;
        }
        static void Collect(GameObject go, bool includeInactive, List<GameObject> into)
        {
            if (go.destroyed || (!includeInactive && !go.m_Active)) return;
            into.Add(go);
            foreach (var t in go.m_Transform.m_Children) Collect(t.m_GO, includeInactive, into);
        }
        internal static List<GameObject> AllObjects(bool includeInactive)
        {
            var list = new List<GameObject>();
            foreach (var s in SceneManager.AllScenes()) foreach (var r in s.roots) Collect(r, includeInactive, list);
            return list;
        }
        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            var list = new List<Object>();
            foreach (var g in AllObjects(includeInactive))
            {
                if (type.IsInstanceOfType(g)) list.Add(g);
                else foreach (var c in g.components) if (type.IsInstanceOfType(c)) list.Add(c);
                if (firstOnly && list.Count > 0) break;
            }
            return list;
        }
        internal static GameObject FindByPath(string path)
        {
            bool rooted = path.StartsWith("/");
            var parts = path.Trim('/').Split('/');
            foreach (var g in AllObjects(false))
            {
                if (g.m_Name != parts[parts.Length - 1]) continue;
                var t = g.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; ok && i >= 0; i--) { t = t.m_Parent; ok = !(t is null) && t.m_GO.m_Name == parts[i]; }
                if (ok && rooted && !(t.m_Parent is null)) ok = false;
                if (ok) return g;
            }
            return null;
        }

        // ---- destroy ----
        static readonly List<(Object obj, double at)> pendingDestroy = new List<(Object, double)>();
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            pendingDestroy.Add((obj, Time.timeD + Math.Max(0, t)));
        }
        static void ProcessDestroys()
        {
            for (int pass = 0; pass < 10 && pendingDestroy.Count > 0; pass++)
            {
                var due = pendingDestroy.FindAll(d => d.at <= Time.timeD + 1e-6);
                if (due.Count == 0) break;
                pendingDestroy.RemoveAll(d => d.at <= Time.timeD + 1e-6);
                foreach (var d in due) DestroyNow(d.obj);
            }
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed || obj.dying) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead."); break;
                case Component c:
                    c.dying = true;
                    EndComponent(c);
                    c.destroyed = true;
                    c.m_GO.components.Remove(c);
                    break;
                case ScriptableObject so:
                    so.dying = true;
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so.destroyed = true;
                    break;
                default: obj.destroyed = true; break;
            }
        }
        static void EndComponent(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (mb.enabledState) Disable(mb);
            if (mb.awoken) Send(mb, "OnDestroy");
            StopCoroutines(mb, x => true);
            CancelInvokes(mb, null);
        }
        static void DestroyGameObject(GameObject go)
        {
            var all = Subtree(go, true);
            foreach (var g in all) { g.dying = true; foreach (var c in g.components) c.dying = true; }
            foreach (var g in all) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour mb && mb.enabledState) Disable(mb);
            foreach (var g in all) foreach (var c in g.components.ToArray()) EndComponent(c);
            foreach (var g in all) { foreach (var c in g.components) c.destroyed = true; g.destroyed = true; }
            var t = go.m_Transform;
            if (t.m_Parent is null) go.owner?.roots.Remove(go); else t.m_Parent.m_Children.Remove(t);
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                copy.m_Name = so.m_Name + "(Clone)";
                CopyObject(so, copy, map);
                Send(copy, "Awake");
                Send(copy, "OnEnable");
                return copy;
            }
            if (!(original is GameObject) && !(original is Component))
            {
                var c = original.ShallowClone();
                c.m_Name = original.m_Name + "(Clone)";
                return c;
            }
            var srcRoot = original as GameObject ?? ((Component)original).m_GO;
            var pairs = new List<(Component, Component)>();
            var root = CloneTree(srcRoot, map, pairs);
            foreach (var (s, d) in pairs) CopyObject(s, d, map);
            root.m_Name = srcRoot.m_Name + "(Clone)";
            Transform rt = root.m_Transform, st = srcRoot.m_Transform;
            if (parent is null)
            {
                var scene = SceneForNewObject();
                scene.roots.Add(root);
                SetOwner(root, scene);
                rt.m_LocalPosition = pos ?? st.position;
                rt.m_LocalRotation = rot ?? st.rotation;
            }
            else
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
                SetOwner(root, parent.m_GO.owner);
                if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
                else if (worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            Refresh(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var dst = GameObject.Create(src.m_Name, null, src.m_Transform is RectTransform);
            dst.tag = src.tag; dst.layer = src.layer; dst.isStatic = src.isStatic; dst.m_Active = src.m_Active;
            map[src] = dst;
            map[src.m_Transform] = dst.m_Transform;
            dst.m_Transform.CopyFrom(src.m_Transform);
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var n = NewComponent(c.GetType(), dst);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var child in src.m_Transform.m_Children)
            {
                var cc = CloneTree(child.m_GO, map, pairs);
                cc.m_Transform.m_Parent = dst.m_Transform;
                dst.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return dst;
        }

        static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(GameObject);
        static bool IsSystem(Assembly a) => a == typeof(object).Assembly || a.FullName.StartsWith("System") || a.FullName.StartsWith("Microsoft") || a.FullName.StartsWith("netstandard");
        #pragma warning disable SYSLIB0050
        static bool IsPlainSerializable(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract && !IsSystem(t.Assembly) && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t);

#pragma warning restore SYSLIB0050
        static void CopyObject(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            if (src is ISerializationCallbackReceiver before) Guard(before.OnBeforeSerialize);
            if (src is Behaviour b) ((Behaviour)dst).m_Enabled = b.m_Enabled;
            CopyFields(src, dst, map, depth);
            if (dst is ISerializationCallbackReceiver after) Guard(after.OnAfterDeserialize);
        }

        // Unity's serialization rules for the game's types (public or [SerializeField], not [NonSerialized]);
        // the stand-in's own component types copy every field that is not [NonSerialized].
        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (var t = src.GetType(); t != null && !IsCore(t); t = t.BaseType)
            {
                bool stub = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
#pragma warning disable SYSLIB0050
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsLiteral) continue;
#pragma warning restore SYSLIB0050
                    if (!stub && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    if (!stub && (f.FieldType.IsInterface || f.FieldType == typeof(object))) continue;
                    if (Transfer(f.GetValue(src), map, stub, depth, out object v)) f.SetValue(dst, v);
                }
            }
        }

        static bool Transfer(object value, Dictionary<object, object> map, bool stub, int depth, out object result)
        {
            result = value;
            if (value == null) return true;
            var vt = value.GetType();
            if (value is Object uo) { if (map.TryGetValue(uo, out var m)) result = m; return true; }
            if (vt.IsPrimitive || vt.IsEnum || value is string || value is decimal) return true;
            if (value is Delegate d) { if (!stub) return false; result = RemapDelegate(d, map); return true; }
            if (depth > 10) return false;
            if (vt.IsValueType)
            {
                if (IsPlainSerializable(vt) && !stub) CopyFields(value, value, map, depth + 1);
                return true;
            }
            if (vt.IsArray && vt.GetArrayRank() == 1)
            {
                var a = (Array)value;
                var el = vt.GetElementType();
                var n = Array.CreateInstance(el, a.Length);
                for (int i = 0; i < a.Length; i++) if (Transfer(a.GetValue(i), map, stub, depth + 1, out var x)) n.SetValue(x, i);
                result = n;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)value;
                var el = vt.GetGenericArguments()[0];
                var n = (IList)Activator.CreateInstance(vt);
                foreach (var item in l) n.Add(Transfer(item, map, stub, depth + 1, out var x) ? x : el.IsValueType ? Activator.CreateInstance(el) : null);
                result = n;
                return true;
            }
            if (IsPlainSerializable(vt))
            {
                var n = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(vt, true) : RuntimeHelpers.GetUninitializedObject(vt);
                CopyObject(value, n, map, depth + 1);
                result = n;
                return true;
            }
            return stub;
        }

        static Delegate RemapDelegate(Delegate d, Dictionary<object, object> map)
        {
            var list = d.GetInvocationList();
            if (list.Length > 1)
            {
                Delegate r = null;
                foreach (var x in list) r = Delegate.Combine(r, RemapDelegate(x, map));
                return r;
            }
            return d.Target != null && map.TryGetValue(d.Target, out var target) ? Delegate.CreateDelegate(d.GetType(), target, d.Method) : d;
        }

        // ---- coroutines ----
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (owner.destroyed || owner.dying || !IsLive(owner.m_GO))
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> which)
        {
            foreach (var c in coroutines) if (c.owner == (object)owner && which(c)) c.done = true;
        }

        static void Step(Coroutine co)
        {
            co.stepFrame = Time.frameCount;
            co.wait = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (co.done) break;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count > 0) continue;
                    co.done = true;
                    foreach (var waiter in coroutines.ToArray()) if (waiter.wait == co && !waiter.done) Step(waiter);
                    break;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                if (y is WaitForSeconds w) co.resumeAt = Time.timeD + w.seconds;
                if (y is WaitForFixedUpdate) co.fixedStep = fixedSteps;
                break;
            }
        }

        static void ResumeCoroutines(Phase phase)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed) { co.done = true; continue; }
                bool ready;
                switch (co.wait)
                {
                    case WaitForEndOfFrame _: ready = phase == Phase.EndOfFrame; break;
                    case WaitForFixedUpdate _: ready = phase == Phase.Fixed && fixedSteps > co.fixedStep; break;
                    default:
                        ready = phase == Phase.Update && co.stepFrame < Time.frameCount;
                        if (ready && co.wait is WaitForSeconds) ready = Time.timeD + 1e-6 >= co.resumeAt;
                        if (ready && co.wait is Coroutine other) ready = other.done;
                        if (ready && co.wait is AsyncOperation op) ready = op.isDone;
                        break;
                }
                if (ready) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---- Invoke ----
        sealed class InvokeEntry { public MonoBehaviour owner; public string method; public double at; }
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        internal static void AddInvoke(MonoBehaviour mb, string method, float time) => invokes.Add(new InvokeEntry { owner = mb, method = method, at = Time.timeD + time });
        internal static void CancelInvokes(MonoBehaviour mb, string method) => invokes.RemoveAll(e => e.owner == (object)mb && (method == null || e.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => invokes.Exists(e => e.owner == (object)mb && (method == null || e.method == method));
        static void RunInvokes()
        {
            var due = invokes.FindAll(e => e.at <= Time.timeD + 1e-6);
            due.Sort((a, b) => a.at.CompareTo(b.at));
            foreach (var e in due)
            {
                if (!invokes.Remove(e) || e.owner.destroyed) continue;
                if (!Send(e.owner, e.method, null, false)) Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
            }
        }
    }
}
