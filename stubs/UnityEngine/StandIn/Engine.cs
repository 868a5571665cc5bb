// Part of the Unity stand-in: the engine's frame loop and object registry. This is the one public entry outside Unity's own
// names: the player and the tests set the folders, build scenes, advance frames and feed keys and pointer clicks through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        /// <summary>Seconds of game time that one frame advances (before Time.timeScale).</summary>
        public static float FrameTime = 1f / 30f;
        /// <summary>Folder that Resources.Load reads (src/Assets/Resources, copied beside the program).</summary>
        public static string ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>Folder behind Application.persistentDataPath and PlayerPrefs.</summary>
        public static string DataPath = Path.Combine(Path.GetTempPath(), "forge-data");
        /// <summary>Builds the root objects of a scene by name, as Unity would load it.</summary>
        public static Action<string> SceneBuilder;
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Exceptions thrown by the game's code inside a frame (Unity logs them and goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static bool CreatingAssets;
        static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<ScriptableObject> Assets = new List<ScriptableObject>();
        static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> Invokes = new List<InvokeEntry>();
        static readonly List<(Object obj, float time)> DestroyQueue = new List<(Object, float)>();
        static string _pendingScene;
        internal static string ActiveScene = "";
        static bool _inEndOfFrame;

        sealed class InvokeEntry { public MonoBehaviour Target; public string Method; public float Due; }

        // ═══ Setup ═══
        /// <summary>Destroys every object and resets time, input, caches and the random seed.</summary>
        public static void Reset(int seed = 0)
        {
            foreach (var go in Objects.ToArray()) if (!go._destroyed && go.transform.parent == null) DestroyNow(go);
            Objects.Clear(); Behaviours.Clear(); Coroutines.Clear(); Invokes.Clear(); DestroyQueue.Clear(); Assets.Clear();
            Exceptions.Clear();
            _pendingScene = null; ActiveScene = ""; QuitRequested = false;
            Time.Reset();
            Random.InitState(seed);
            InputState.Reset();
            PointerSimulator.Reset();
            Resources.ClearCache();
            PlayerPrefs.Reload();
            ServiceState.Reset();
            UnitySynchronizationContext.Clear();
            UnitySynchronizationContext.Install();
        }

        /// <summary>Loads a scene now (destroying the current one), as SceneManager.LoadScene does at the next frame; on the
        /// main thread, so what its objects capture as SynchronizationContext.Current in Awake is the frame loop's.</summary>
        public static void LoadScene(string name) { UnitySynchronizationContext.Install(); SceneManager.LoadScene(name); ProcessSceneLoad(); }

        // ═══ Frames ═══
        public static void Step(int frames = 1) { for (int i = 0; i < frames && !QuitRequested; i++) Frame(); }
        public static void RunSeconds(float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end - 1e-5f && !QuitRequested) Frame();
        }
        /// <summary>Runs frames until the condition holds or the (unscaled) time runs out; returns whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            float end = Time.unscaledTime + maxSeconds;
            while (!condition())
            {
                if (Time.unscaledTime >= end || QuitRequested) return false;
                Frame();
            }
            return true;
        }

        static void Frame()
        {
            UnitySynchronizationContext.Install();
            // Game time moves by the fixed FrameTime on every frame, however long the frame really
            // took, whereas Unity's Time.deltaTime follows the measured length of each frame.
            Time.Advance(FrameTime);
            InputState.BeginFrame();
            PointerSimulator.BeginFrame();
            foreach (var b in Behaviours.ToArray())
                if (!b._started && !b._destroyed && b.isActiveAndEnabled) CallStart(b);
            // FixedUpdate runs exactly once per frame here, after the pending Start calls and
            // before the trigger messages. Unity runs it on a fixed timestep, zero or more times
            // per frame, independent of the frame rate.
            foreach (var b in Behaviours.ToArray()) if (Ready(b)) Run(b._fixedUpdate, b);
            Physics.SendTriggerMessages();
            foreach (var b in Behaviours.ToArray()) if (Ready(b)) Run(b._update, b);
            RunCoroutines(false);
            UnitySynchronizationContext.ExecuteTasks();
            RunInvokes();
            foreach (var b in Behaviours.ToArray()) if (Ready(b)) Run(b._lateUpdate, b);
            GUI.BeginFrame();
            // OnGUI is called once per frame, with no separate layout and repaint passes. Unity
            // calls it several times a frame, once for each GUI event.
            foreach (var b in Behaviours.ToArray()) if (Ready(b)) Run(b._onGUI, b);
            _inEndOfFrame = true;
            RunCoroutines(true);
            _inEndOfFrame = false;
            // Objects destroyed with no delay are removed only here, after LateUpdate, OnGUI and
            // the end-of-frame coroutines. Unity destroys them after the current Update loop and
            // before rendering, which comes ahead of OnGUI and end-of-frame coroutines.
            foreach (var d in DestroyQueue.ToArray())
                if (d.time <= Time.time) { DestroyQueue.Remove(d); DestroyNow(d.obj); }
            Behaviours.RemoveAll(b => b._destroyed);
            if (_pendingScene != null) ProcessSceneLoad();
            // what the new scene destroyed while waking up (duplicate singletons) is gone before its first Start
            foreach (var d in DestroyQueue.ToArray())
                if (d.time <= Time.time) { DestroyQueue.Remove(d); DestroyNow(d.obj); }
            InputState.EndFrame();
        }

        static bool Ready(MonoBehaviour b) => b._started && !b._destroyed && b._enabled && b._gameObject != null && b._gameObject.IsLive;
        static void Run(Action a, Object ctx)
        {
            if (a == null) return;
            try { a(); } catch (Exception e) { ReportException(e, ctx); }
        }

        static void CallStart(MonoBehaviour b)
        {
            b._started = true;
            var r = Lifecycle.Call(b, "Start");
            if (r is IEnumerator e) StartCoroutine(b, e);
        }

        public static void ReportException(Exception e, object context)
        {
            Exceptions.Add(e);
            Debug.LogException(e, context as Object);
        }

        // ═══ Registry ═══
        internal static void Register(GameObject go) { go._sceneName = ActiveScene; Objects.Add(go); }
        internal static void RegisterAsset(ScriptableObject so) => Assets.Add(so);
        public static IEnumerable<GameObject> LiveGameObjects() => Objects.Where(g => !g._destroyed).ToArray();
        public static IEnumerable<GameObject> RootGameObjects() => LiveGameObjects().Where(g => g.transform.parent == null);

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject)) return LiveGameObjects().Where(g => includeInactive || g.activeInHierarchy).Cast<Object>().ToList();
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return Assets.Where(a => !a._destroyed && type.IsInstanceOfType(a)).Cast<Object>().ToList();
            var list = new List<Object>();
            foreach (var root in RootGameObjects())
                foreach (var c in root.GetComponentsInChildren(typeof(Component), true))
                {
                    if (!type.IsInstanceOfType(c)) continue;
                    if (!includeInactive && (!c.gameObject.activeInHierarchy || (c is Behaviour bh && !bh.enabled))) continue;
                    list.Add(c);
                }
            return list;
        }

        /// <summary>A live object by its path from a root ("Canvas/ShopPanel/RerollButton").</summary>
        /// <summary>A live object by its path from a root ("Canvas/ShopPanel/RerollButton"); "Name[2]" picks the third of that name.</summary>
        public static GameObject FindByPath(string path, bool includeInactive = true)
        {
            IEnumerable<Transform> level = RootGameObjects().Select(g => g.transform);
            Transform found = null;
            foreach (var part in path.Trim('/').Split('/'))
            {
                string name = part; int index = 0;
                int b = part.LastIndexOf('[');
                if (b > 0 && part.EndsWith("]") && int.TryParse(part.Substring(b + 1, part.Length - b - 2), out index)) name = part.Substring(0, b);
                found = level.Where(t => t.gameObject.name == name && (includeInactive || t.gameObject.activeInHierarchy)).ElementAtOrDefault(index);
                if (found == null) return null;
                level = found._children;
            }
            return found?.gameObject;
        }

        public static string PathOf(GameObject go)
        {
            var names = new List<string>();
            for (var t = go.transform; t != null; t = t.parent) names.Insert(0, t.gameObject.name);
            return string.Join("/", names);
        }

        // ═══ Lifecycle ═══
        internal static void ActivateComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (!b._awoken)
                {
                    b._awoken = true;
                    b._update = Hook(b, "Update"); b._lateUpdate = Hook(b, "LateUpdate"); b._fixedUpdate = Hook(b, "FixedUpdate"); b._onGUI = Hook(b, "OnGUI");
                    Behaviours.Add(b);
                    Lifecycle.Call(b, "Awake");
                }
                if (b._enabled && !b._destroyed && b._gameObject.IsLive) EnableComponent(b);
            }
            else
            {
                // engine components (AudioSource, ...): their own OnEnable/OnDisable, if any, stand for Unity's native hooks
                if (!c._awoken) { c._awoken = true; Lifecycle.Call(c, "Awake"); }
                if (c is Behaviour bh && bh._enabled && !bh._destroyed) EnableComponent(bh);
            }
        }

        static Action Hook(MonoBehaviour b, string name)
        {
            var m = Lifecycle.Find(b.GetType(), name);
            return m != null && m.GetParameters().Length == 0 && m.ReturnType == typeof(void) ? (Action)Delegate.CreateDelegate(typeof(Action), b, m) : null;
        }

        internal static void EnableComponent(Behaviour b)
        {
            if (b._enabledCalled) return;
            b._enabledCalled = true;
            Lifecycle.Call(b, "OnEnable");
        }

        internal static void DisableComponent(Behaviour b)
        {
            if (!b._enabledCalled) return;
            b._enabledCalled = false;
            Lifecycle.Call(b, "OnDisable");
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool wasLive) => Propagate(go, wasLive, go.IsLive);
        internal static void OnParentChanged(GameObject go, bool wasLive) => Propagate(go, wasLive, go.IsLive);

        static void Propagate(GameObject go, bool wasLive, bool isLive)
        {
            if (wasLive == isLive) return;
            foreach (var c in go._components.ToArray())
            {
                if (c._destroyed) continue;
                if (isLive) ActivateComponent(c);
                else if (c is MonoBehaviour b) { DisableComponent(b); StopAllCoroutines(b); }
                else if (c is Behaviour bh) DisableComponent(bh);
            }
            foreach (var ch in go.transform._children.ToArray())
                if (ch.gameObject._activeSelf) Propagate(ch.gameObject, wasLive, isLive);
        }

        // ═══ Destroy ═══
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t <= 0f && obj is ScriptableObject == false && obj is GameObject == false && obj is Component == false) { DestroyNow(obj); return; }
            DestroyQueue.Add((obj, Time.time + Math.Max(0f, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyTree(go, go.IsLive);
                    go.transform._parent?._children.Remove(go.transform);
                    go.transform._parent = null;
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject != null && c.gameObject.IsLive);
                    c.gameObject?._components.Remove(c);
                    break;
                case ScriptableObject so:
                    Lifecycle.Call(so, "OnDisable");
                    Lifecycle.Call(so, "OnDestroy");
                    obj._destroyed = true;
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go, bool live)
        {
            if (go._destroyed) return;
            foreach (var c in go._components.ToArray()) if (c is MonoBehaviour b && live) DisableComponent(b);
            foreach (var c in go._components.ToArray()) DestroyComponent(c, false);
            foreach (var ch in go.transform._children.ToArray()) DestroyTree(ch.gameObject, live && ch.gameObject._activeSelf);
            go._destroyed = true;
            Objects.Remove(go);
        }

        static void DestroyComponent(Component c, bool live)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (live) DisableComponent(b);
                StopAllCoroutines(b);
                Invokes.RemoveAll(i => i.Target == b);
                if (b._awoken) Lifecycle.Call(b, "OnDestroy");
            }
            c._destroyed = true;
        }

        // ═══ Coroutines ═══
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName = null)
        {
            if (routine == null) return null;
            if (owner == null || owner.gameObject == null || !owner.gameObject.IsLive)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner?.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, methodName);
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co) { if (co != null && co.Owner == owner) co.Done = true; }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) { foreach (var co in Coroutines) if (co.Owner == owner && co.Root == routine) co.Done = true; }
        internal static void StopCoroutine(MonoBehaviour owner, string method) { foreach (var co in Coroutines) if (co.Owner == owner && co.Method == method) co.Done = true; }
        internal static void StopAllCoroutines(MonoBehaviour owner) { foreach (var co in Coroutines) if (co.Owner == owner) co.Done = true; }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.Done || co.Owner._destroyed) { co.Done = true; continue; }
                if (IsReady(co, endOfFrame)) Advance(co);
            }
            Coroutines.RemoveAll(c => c.Done);
        }

        static bool IsReady(Coroutine co, bool endOfFrame)
        {
            var w = co.Wait;
            if (w is WaitForEndOfFrame) return endOfFrame && Time.frameCount > co.YieldFrame - (co.YieldedAtEnd ? 0 : 1);
            if (endOfFrame) return false;
            if (Time.frameCount <= co.YieldFrame) return false;
            switch (w)
            {
                case null: return true;
                case WaitForSeconds s: return Time.time >= co.WaitUntil;
                case Coroutine c: return c.Done;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case YieldInstruction yi: return !yi.IsWaiting();
                default: return true;
            }
        }

        static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { ReportException(e, co.Owner); co.Done = true; return; }
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { co.Done = true; return; }
                    continue;
                }
                var y = top.Current;
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) continue;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.Stack.Push(nested); continue; }
                co.Wait = y;
                co.YieldFrame = Time.frameCount;
                co.YieldedAtEnd = _inEndOfFrame;
                if (y is WaitForSeconds ws) co.WaitUntil = Time.time + ws.Seconds;
                return;
            }
        }

        // ═══ Invoke ═══
        internal static void AddInvoke(MonoBehaviour b, string method, float time) =>
            Invokes.Add(new InvokeEntry { Target = b, Method = method, Due = Time.time + Math.Max(0f, time) });
        internal static void CancelInvoke(MonoBehaviour b, string method) => Invokes.RemoveAll(i => i.Target == b && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour b, string method) => Invokes.Any(i => i.Target == b && (method == null || i.Method == method));

        static void RunInvokes()
        {
            foreach (var inv in Invokes.ToArray())
            {
                if (inv.Due > Time.time || !Invokes.Contains(inv)) continue;
                Invokes.Remove(inv);
                if (!inv.Target._destroyed) Lifecycle.Call(inv.Target, inv.Method);
            }
        }

        // ═══ Scenes ═══
        internal static void RequestScene(string name) => _pendingScene = name;

        static void ProcessSceneLoad()
        {
            var name = _pendingScene;
            _pendingScene = null;
            if (name == null) return;
            foreach (var go in RootGameObjects().ToArray()) if (!go._dontDestroyOnLoad) DestroyNow(go);
            var previous = ActiveScene;
            ActiveScene = name;
            if (SceneBuilder != null) SceneBuilder(name);
            else Debug.LogWarning($"[StandIn] No builder for scene '{name}'.");
            SceneManager.RaiseLoaded(previous, name);
        }

        // ═══ Input (typed by the player, or by a test) ═══
        public static void PressKey(KeyCode key) => InputState.Press(key);
        public static void SetMousePosition(Vector2 position) => InputState.MousePosition = position;
        /// <summary>Types text on the keyboard: at the next frame it goes into the focused IMGUI text field.</summary>
        public static void TypeText(string text) => InputState.PendingText += text;
        /// <summary>The texts that OnGUI drew in the last frame, in order (labels, [buttons], text fields), as plain text.</summary>
        public static IReadOnlyList<string> GuiText => GUI.Drawn;
        /// <summary>A full click on the object: pointer enter, down, up and click, as the EventSystem sends them.</summary>
        public static bool Click(GameObject target) => PointerSimulator.Click(target);
        public static bool PointerDown(GameObject target) => PointerSimulator.Down(target);
        public static bool PointerDrag(GameObject over) => PointerSimulator.Drag(over);
        public static bool PointerUp(GameObject over) => PointerSimulator.Up(over);
    }

    /// <summary>Keyboard and mouse state for the legacy Input class and the Input System stand-in.</summary>
    public static class InputState
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        static readonly List<KeyCode> PendingPress = new List<KeyCode>();
        static readonly List<KeyCode> PendingRelease = new List<KeyCode>();
        public static Vector2 MousePosition = new Vector2(960, 540);
        /// <summary>Characters typed this frame (for the focused IMGUI text field) and those typed for the next frame.</summary>
        public static string Text = "", PendingText = "";
        public static Vector2 Scroll;
        /// <summary>Mouse buttons (0 left, 1 right, 2 middle) held, pressed and released this frame.</summary>
        public static readonly bool[] MouseHeld = new bool[3], MouseDown = new bool[3], MouseUp = new bool[3];

        internal static void Reset()
        {
            Held.Clear(); Down.Clear(); Up.Clear(); PendingPress.Clear(); PendingRelease.Clear();
            Text = PendingText = "";
            Scroll = Vector2.zero;
            for (int i = 0; i < 3; i++) MouseHeld[i] = MouseDown[i] = MouseUp[i] = false;
        }
        internal static void Press(KeyCode k) => PendingPress.Add(k);
        internal static void BeginFrame()
        {
            foreach (var k in PendingRelease) { Held.Remove(k); Up.Add(k); }
            PendingRelease.Clear();
            foreach (var k in PendingPress) { Held.Add(k); Down.Add(k); PendingRelease.Add(k); }
            PendingPress.Clear();
            Text = PendingText; PendingText = "";
        }
        internal static void EndFrame()
        {
            Down.Clear(); Up.Clear(); Scroll = Vector2.zero; Text = "";
            for (int i = 0; i < 3; i++) MouseDown[i] = MouseUp[i] = false;
        }
    }
}
