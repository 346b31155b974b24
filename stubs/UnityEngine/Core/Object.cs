// Stand-in for Unity's Object (UnityEngine): the registry of live objects, destroyed-is-null equality,
// deferred Destroy, Instantiate, DontDestroyOnLoad and the object finders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum HideFlags
{
    None = 0,
    HideAndDontSave = 61
}

public enum FindObjectsSortMode
{
    None
}

public class Object
{
    internal static readonly List<Object> Live = new();
    internal bool destroyed;
    private string objectName = "";

    public Object()
    {
        Live.Add(this);
    }

    public string name
    {
        get => this is Component c && c.gameObject is not null ? c.gameObject.name : objectName;
        set
        {
            if (this is Component c && c.gameObject is not null) c.gameObject.name = value;
            else objectName = value ?? "";
        }
    }

    public HideFlags hideFlags { get; set; }

    private static bool Alive(Object o) => o is not null && !o.destroyed;

    public static bool operator ==(Object a, Object b)
    {
        if (a is null) return !Alive(b);
        if (b is null) return !Alive(a);
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => Alive(o);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    public override string ToString() => $"{name} ({GetType().FullName})";

    public static void Destroy(Object obj)
    {
        if (!Alive(obj)) return;
        if (obj is Transform)
        {
            Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
            return;
        }
        if (!EngineHost.PendingDestroy.Contains(obj)) EngineHost.PendingDestroy.Add(obj);
    }

    // Destroys now: OnDisable/OnDestroy as Unity runs them, children first out of the hierarchy.
    internal static void DestroyNow(Object obj, bool messages = true)
    {
        if (!Alive(obj)) return;
        switch (obj)
        {
            case GameObject go:
                var all = go.transform.Subtree().Select(t => t.gameObject).ToList();
                if (messages && go.activeInHierarchy) go.Propagate(false, true);
                go.transform.Detach();
                foreach (var g in all)
                {
                    foreach (var c in g.components.ToList())
                    {
                        if (messages && c is MonoBehaviour mb && mb.awoken) mb.Send("OnDestroy");
                        MonoBehaviour.StopAll(c);
                        c.Unregister();
                    }
                    g.components.Clear();
                    g.Unregister();
                }
                break;
            case Component comp:
                if (messages && comp is MonoBehaviour m)
                {
                    m.CallDisable();
                    if (m.awoken) m.Send("OnDestroy");
                }
                MonoBehaviour.StopAll(comp);
                comp.gameObject?.components.Remove(comp);
                comp.Unregister();
                break;
            default:
                obj.Unregister();
                break;
        }
    }

    internal void Unregister()
    {
        destroyed = true;
        Live.Remove(this);
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go is null) return;
        var root = go.transform;
        while (root.parent is not null) root = root.parent;
        root.gameObject.dontDestroy = true;
    }

    /// <summary>
    /// This copy is shallow, unlike Unity, which clones a GameObject with its components and child
    /// hierarchy. List fields get new lists holding the same items, so a cloned GameObject shares
    /// the original's component and Transform instances, and the copy gets no Awake or OnEnable
    /// calls.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        var copy = (Object)original.MemberwiseClone();
        Live.Add(copy);
        Remap(copy, original);
        copy.name = original.name + "(Clone)";
        return (T)copy;
    }

    // Gives a copy its own lists, and points references to the original at the copy.
    private static void Remap(Object target, Object original)
    {
        for (var type = target.GetType(); type is not null && type != typeof(Object); type = type.BaseType)
        {
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var value = f.GetValue(target);
                if (value is null) continue;
                if (ReferenceEquals(value, original)) f.SetValue(target, target);
                else if (value is IList list && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(f.FieldType);
                    foreach (var item in list) copy.Add(ReferenceEquals(item, original) ? target : item);
                    f.SetValue(target, copy);
                }
            }
        }
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        return Live.OfType<T>().Where(o => o switch
        {
            GameObject g => g.activeInHierarchy,
            Component c => c.gameObject is not null && c.gameObject.activeInHierarchy,
            _ => true
        }).ToArray();
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public class ScriptableObject : Object
{
    /// <summary>
    /// This only constructs the object, whereas Unity's CreateInstance also calls Awake and
    /// OnEnable on the new ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        return (T)Activator.CreateInstance(typeof(T), true);
    }
}
