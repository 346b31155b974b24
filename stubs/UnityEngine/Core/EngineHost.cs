// Host-facing entry of the UnityEngine stand-in (no Unity counterpart): runs frames, feeds input, sets the screen,
// lists live objects and resets the engine between tests.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class EngineHost
{
    internal static readonly List<Object> PendingDestroy = new();
    private static readonly List<string> QueuedKeys = new();
    private static bool queuedClick;
    internal static int Frame;
    internal static bool InFrame;
    internal static bool InEndPhase;

    public static Action<string> SceneBuilder;

    public static IReadOnlyList<Object> LiveObjects => Object.Live.ToList();

    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        Frame++;
        InFrame = true;
        InEndPhase = false;
        try
        {
            // Time.time grows by the whole deltaTime with no time scale applied, and
            // realtimeSinceStartup grows by the same simulated step; in Unity, Time.time is scaled
            // by Time.timeScale and realtimeSinceStartup follows the real clock.
            Time.time += deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            ApplyInput();

            MonoBehaviour.All.RemoveAll(m => m.destroyed);
            var behaviours = MonoBehaviour.All.Where(m => m.addedFrame < Frame).ToList();
            foreach (var mb in behaviours)
            {
                if (mb.started || !mb.isActiveAndEnabled || !mb.awoken) continue;
                mb.started = true;
                if (mb.Send("Start") is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
            // This frame sends no FixedUpdate, only Start, Update and LateUpdate; Unity's player
            // loop also calls FixedUpdate before Update.
            foreach (var mb in behaviours)
            {
                if (mb.started && mb.isActiveAndEnabled) mb.Send("Update");
            }
            ResumeCoroutines(false);
            foreach (var mb in behaviours)
            {
                if (mb.started && mb.isActiveAndEnabled) mb.Send("LateUpdate");
            }
            InEndPhase = true;
            ResumeCoroutines(true);
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToList();
                PendingDestroy.Clear();
                foreach (var obj in batch) Object.DestroyNow(obj);
            }
        }
        finally
        {
            InFrame = false;
            InEndPhase = false;
        }
    }

    private static void ResumeCoroutines(bool endPhase)
    {
        Coroutine.Running.RemoveAll(c => c.done);
        foreach (var co in Coroutine.Running.ToList())
        {
            if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) co.done = true;
            else if (co.Ready(endPhase)) co.Step();
        }
    }

    // Keys queued by PressKey go down in this frame only; each enum matches its own names, ignoring case.
    private static void ApplyInput()
    {
        Input.Down.Clear();
        Keyboard.Down.Clear();
        foreach (var name in QueuedKeys)
        {
            var code = Enum.GetNames(typeof(KeyCode)).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (code is not null) Input.Down.Add((KeyCode)Enum.Parse(typeof(KeyCode), code));
            var key = Enum.GetNames(typeof(Key)).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (key is not null && key != nameof(Key.None)) Keyboard.Down.Add((Key)Enum.Parse(typeof(Key), key));
        }
        if (queuedClick) Input.Down.Add(KeyCode.Mouse0);
        QueuedKeys.Clear();
        queuedClick = false;
    }

    public static void PressKey(string name) => QueuedKeys.Add(name);

    public static void SetMouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0f);

    public static void Click() => queuedClick = true;

    public static void SetScreenSize(int width, int height)
    {
        Screen.width = width;
        Screen.height = height;
    }

    public static void Reset()
    {
        foreach (var obj in Object.Live.ToList()) Object.DestroyNow(obj, false);
        Object.Live.Clear();
        MonoBehaviour.All.Clear();
        Coroutine.Running.Clear();
        PendingDestroy.Clear();
        QueuedKeys.Clear();
        queuedClick = false;
        Input.Down.Clear();
        Keyboard.Down.Clear();
        Input.mousePosition = Vector3.zero;
        Time.time = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
        Frame = 0;
        SetScreenSize(1920, 1080);
        SceneManager.active = new Scene("");
    }

    // The exception and its stack, without the reflection frames that invoked the message.
    internal static void LogException(Exception e)
    {
        var stack = (e.StackTrace ?? "").Split('\n').Where(l => !l.Contains("System.Reflection.") && !l.Contains("InvokeStub_"));
        Debug.LogError($"{e.GetType().Name}: {e.Message}\n{string.Join("\n", stack).TrimEnd()}");
    }

    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            LogException(e);
        }
    }
}
