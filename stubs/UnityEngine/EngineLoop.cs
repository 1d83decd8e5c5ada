// Stand-in for the game engine's player loop, Time, Input and Debug: a plain engine, not the real one.
// The host (example/ and tests) drives frames with EngineLoop.Frame or EngineLoop.Run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    private sealed class InvokeEntry
    {
        public MonoBehaviour Target;
        public string Method;
        public float Next;
        public float Rate;
    }

    internal static readonly List<GameObject> SceneObjects = new();
    private static readonly HashSet<Component> s_awoken = new();
    private static readonly List<Component> s_pendingStart = new();
    private static readonly List<InvokeEntry> s_invokes = new();

    /// <summary>Exceptions thrown by scene code during frames; logged and kept, as the engine goes on.</summary>
    public static readonly List<Exception> Exceptions = new();

    internal static void AddToScene(GameObject go)
    {
        if (go.m_inScene) return;
        go.m_inScene = true;
        SceneObjects.Add(go);
        foreach (Transform child in go.transform.m_children) AddToScene(child.gameObject);
    }

    internal static void AwakeHierarchy(GameObject go)
    {
        if (!go.activeInHierarchy) return;
        foreach (Component c in go.m_components.ToArray()) Awaken(c);
        foreach (Transform child in go.transform.m_children.ToArray()) AwakeHierarchy(child.gameObject);
    }

    internal static void Awaken(Component c)
    {
        if (c.m_destroyed || !s_awoken.Add(c)) return;
        // Only Awake runs here. Unlike Unity, which calls OnEnable right after Awake and OnDisable
        // when a behaviour is disabled, deactivated or destroyed, this stub never calls OnEnable
        // or OnDisable.
        Call(c, "Awake");
        if (c is MonoBehaviour) s_pendingStart.Add(c);
    }

    private static void Call(Component c, string method)
    {
        MethodInfo m = FindMethod(c.GetType(), method);
        if (m == null) return;
        try { m.Invoke(c, null); }
        catch (TargetInvocationException e) { Report(e.InnerException); }
    }

    private static MethodInfo FindMethod(Type type, string method)
    {
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    }

    private static void Report(Exception e)
    {
        Exceptions.Add(e);
        Debug.LogError(e.ToString());
    }

    private static bool Runs(Component c) =>
        !c.m_destroyed && c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled);

    /// <summary>Runs one frame: Start for new behaviours, Update, due invokes, LateUpdate.</summary>
    public static void Frame(float deltaTime = 0.02f)
    {
        // This stub never calls FixedUpdate, unlike Unity, which runs FixedUpdate on its own fixed
        // timestep alongside the frame loop.
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.frameCount++;
        Input.BeginFrame();
        while (s_pendingStart.Count > 0)
        {
            Component[] starting = s_pendingStart.Where(Runs).ToArray();
            if (starting.Length == 0) break;
            foreach (Component c in starting) s_pendingStart.Remove(c);
            foreach (Component c in starting) Call(c, "Start");
        }
        Component[] live = SceneObjects.SelectMany(g => g.m_components)
            .Where(c => c is MonoBehaviour && s_awoken.Contains(c) && !s_pendingStart.Contains(c)).ToArray();
        foreach (Component c in live) if (Runs(c)) Call(c, "Update");
        foreach (InvokeEntry entry in s_invokes.ToArray())
        {
            if (entry.Target.m_destroyed) { s_invokes.Remove(entry); continue; }
            if (Time.time < entry.Next || !entry.Target.gameObject.activeInHierarchy) continue;
            if (entry.Rate > 0f) entry.Next += entry.Rate;
            else s_invokes.Remove(entry);
            Call(entry.Target, entry.Method);
        }
        foreach (Component c in live) if (Runs(c)) Call(c, "LateUpdate");
    }

    /// <summary>Runs frames of deltaTime until the given seconds of game time have passed.</summary>
    public static void Run(float seconds, float deltaTime = 0.1f)
    {
        int frames = Math.Max(1, (int)Math.Round(seconds / deltaTime));
        for (int i = 0; i < frames; i++) Frame(deltaTime);
    }

    /// <summary>Loads a new, empty scene: destroys every scene object but those kept with DontDestroyOnLoad.</summary>
    public static void Reset()
    {
        foreach (GameObject go in SceneObjects.ToArray())
            if (go.transform.parent == null && !go.m_keepOnLoad) DestroyGameObject(go);
        Exceptions.Clear();
        Input.ReleaseAll();
    }

    internal static void AddInvoke(MonoBehaviour target, string method, float time, float rate) =>
        s_invokes.Add(new InvokeEntry { Target = target, Method = method, Next = Time.time + time, Rate = rate });

    internal static void CancelInvoke(MonoBehaviour target, string method) =>
        s_invokes.RemoveAll(e => e.Target == target && (method == null || e.Method == method));

    internal static bool IsInvoking(MonoBehaviour target, string method) =>
        s_invokes.Any(e => e.Target == target && e.Method == method);

    internal static void DestroyGameObject(GameObject go)
    {
        if (go.m_destroyed) return;
        foreach (Transform child in go.transform.m_children.ToArray()) DestroyGameObject(child.gameObject);
        foreach (Component c in go.m_components.ToArray()) DestroyComponent(c);
        go.transform.m_parent?.m_children.Remove(go.transform);
        go.m_destroyed = true;
        SceneObjects.Remove(go);
    }

    internal static void DestroyComponent(Component c)
    {
        if (c.m_destroyed) return;
        if (s_awoken.Remove(c)) Call(c, "OnDestroy");
        c.m_destroyed = true;
        s_pendingStart.Remove(c);
        if (c is MonoBehaviour mb) CancelInvoke(mb, null);
        if (c is not Transform) c.m_gameObject.m_components.Remove(c);
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; } = 0.02f;
    public static int frameCount { get; internal set; }
}

public static class Input
{
    private static readonly HashSet<KeyCode> s_held = new();
    private static readonly HashSet<KeyCode> s_pressed = new();
    private static readonly HashSet<KeyCode> s_down = new();

    /// <summary>The host presses (true) or releases (false) a key; a press counts as down on the next frame.</summary>
    public static void SetKey(KeyCode key, bool held)
    {
        if (held && s_held.Add(key)) s_pressed.Add(key);
        if (!held) s_held.Remove(key);
    }

    internal static void BeginFrame()
    {
        s_down.Clear();
        s_down.UnionWith(s_pressed);
        s_pressed.Clear();
    }

    internal static void ReleaseAll()
    {
        s_held.Clear();
        s_pressed.Clear();
        s_down.Clear();
    }

    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
}
