// Stand-in for Unity's Component, Behaviour, MonoBehaviour and RequireComponent (UnityEngine): the component base, enabled state,
// and the MonoBehaviour life cycle run by reflection on its (private) message methods, plus coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute
{
    /// <summary>
    /// This stub has only the one-type constructor, so it stores only m_Type0; Unity's
    /// RequireComponent also has constructors that take two or three types.
    /// </summary>
    public RequireComponent(Type requiredComponent)
    {
        m_Type0 = requiredComponent;
    }

    internal readonly Type m_Type0;
}

public class Component : Object
{
    // Set while AddComponent constructs a component, so its constructor already sees its GameObject.
    [ThreadStatic] internal static GameObject Constructing;

    public Component()
    {
        gameObject = Constructing;
    }

    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject?.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (this is MonoBehaviour mb && gameObject is not null && gameObject.activeInHierarchy && !destroyed)
            {
                if (value) mb.Activate();
                else mb.CallDisable();
            }
        }
    }

    public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject is not null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal static readonly List<MonoBehaviour> All = new();
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
    internal bool awoken, started, live;
    internal int addedFrame;

    internal void ResetLifeCycle()
    {
        awoken = started = live = false;
        addedFrame = EngineHost.Frame;
        All.Add(this);
    }

    // Awake once, then OnEnable when enabled; called when the component becomes active in hierarchy.
    internal void Activate()
    {
        if (!awoken)
        {
            awoken = true;
            Send("Awake");
            if (destroyed || !gameObject.activeInHierarchy) return;
        }
        if (enabled && !live)
        {
            live = true;
            Send("OnEnable");
        }
    }

    internal void CallDisable()
    {
        if (!live) return;
        live = false;
        Send("OnDisable");
    }

    internal object Send(string message)
    {
        var type = GetType();
        if (!Messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            Messages[(type, message)] = method;
        }
        if (method is null) return null;
        try
        {
            return method.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            EngineHost.LogException(e.InnerException ?? e);
            return null;
        }
    }

    /// <summary>
    /// This stub has only the IEnumerator overload; Unity can also start a coroutine by method
    /// name.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine is null) throw new NullReferenceException("routine is null");
        if (destroyed || gameObject is null || !gameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        var co = new Coroutine(this, routine);
        Coroutine.Running.Add(co);
        co.Step();
        return co;
    }

    /// <summary>
    /// Here only a Coroutine handle stops a coroutine; Unity's StopCoroutine also accepts the
    /// IEnumerator or a method name.
    /// </summary>
    public void StopCoroutine(Coroutine routine)
    {
        if (routine is not null) routine.done = true;
    }

    internal static void StopAll(Component owner)
    {
        foreach (var co in Coroutine.Running)
        {
            if (ReferenceEquals(co.owner, owner)) co.done = true;
        }
    }
}
