// Stand-in for Unity's coroutine types (UnityEngine): Coroutine, the yield instructions and AsyncOperation.
// A coroutine keeps a stack of IEnumerators (nested ones run as sub-coroutines); EngineHost resumes it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class YieldInstruction
{
}

public sealed class Coroutine : YieldInstruction
{
    internal static readonly List<Coroutine> Running = new();
    internal readonly MonoBehaviour owner;
    private readonly Stack<IEnumerator> stack = new();
    internal bool done;
    private object wait;
    private int waitFrame;
    private float until;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        stack.Push(routine);
    }

    // Runs until the next yield that has to wait (or the end).
    internal void Step()
    {
        while (!done)
        {
            var top = stack.Peek();
            bool moved;
            try
            {
                moved = top.MoveNext();
            }
            catch (Exception e)
            {
                EngineHost.LogException(e);
                done = true;
                return;
            }
            if (!moved)
            {
                stack.Pop();
                if (stack.Count == 0) done = true;
                continue;
            }
            var y = top.Current;
            if (y is IEnumerator nested)
            {
                stack.Push(nested);
                continue;
            }
            wait = y;
            waitFrame = EngineHost.Frame;
            if (y is WaitForSeconds w) until = Time.time + w.seconds;
            // End-of-frame waits resume in this frame's end phase when yielded before it, else in the next one.
            if (y is WaitForEndOfFrame) waitFrame = EngineHost.InFrame && !EngineHost.InEndPhase ? EngineHost.Frame - 1 : EngineHost.Frame;
            return;
        }
    }

    internal bool Ready(bool endPhase)
    {
        if (done || EngineHost.Frame <= waitFrame) return false;
        if (wait is WaitForEndOfFrame || endPhase) return endPhase && wait is WaitForEndOfFrame;
        return wait switch
        {
            WaitForSeconds => Time.time >= until,
            AsyncOperation op => op.isDone,
            Coroutine c => c.done,
            _ => true
        };
    }
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds)
    {
        this.seconds = seconds;
    }
}

public sealed class WaitForEndOfFrame : YieldInstruction
{
}

/// <summary>
/// Only isDone exists here, and it stays false unless a subclass overrides it; Unity's
/// AsyncOperation also has progress, priority, allowSceneActivation and a completed event.
/// </summary>
public class AsyncOperation : YieldInstruction
{
    public virtual bool isDone { get; }
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }

    public object Current => null;

    public bool MoveNext() => keepWaiting;

    public void Reset()
    {
    }
}

public sealed class WaitUntil : CustomYieldInstruction
{
    private readonly Func<bool> predicate;

    public WaitUntil(Func<bool> predicate)
    {
        this.predicate = predicate;
    }

    public override bool keepWaiting => !predicate();
}

public sealed class WaitForSecondsRealtime : CustomYieldInstruction
{
    private readonly float seconds;
    private float until = -1f;

    public WaitForSecondsRealtime(float time)
    {
        seconds = time;
    }

    public override bool keepWaiting
    {
        get
        {
            if (until < 0f) until = Time.realtimeSinceStartup + seconds;
            if (Time.realtimeSinceStartup < until) return true;
            until = -1f;
            return false;
        }
    }
}
