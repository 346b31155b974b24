// Stand-in for Unity's GameObject (UnityEngine): components, hierarchy activation (activeSelf/activeInHierarchy
// with OnEnable/OnDisable propagation), layer and scene membership.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal List<Component> components = new();
    internal bool dontDestroy;
    internal Transform ownTransform;
    private bool active = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        ownTransform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        ownTransform.gameObject = this;
        this.components.Add(ownTransform);
        foreach (var type in components)
        {
            if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
    }

    public Transform transform => ownTransform;

    /// <summary>
    /// Any int is stored as the layer in this stub, whereas Unity logs an error for a layer outside
    /// 0 to 31.
    /// </summary>
    public int layer { get; set; }

    public bool activeSelf => active;

    public bool activeInHierarchy => active && !destroyed && (ownTransform.parent is null || ownTransform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        var was = activeInHierarchy;
        active = value;
        if (was != activeInHierarchy) Propagate(!was);
    }

    // Runs Awake/OnEnable (on) or OnDisable (off) for this object and the descendants whose state follows it.
    internal void Propagate(bool on, bool force = false)
    {
        foreach (var c in components.ToList())
        {
            if (c is not MonoBehaviour mb || c.destroyed || (!force && activeInHierarchy != on)) continue;
            if (on) mb.Activate();
            else
            {
                mb.CallDisable();
                MonoBehaviour.StopAll(mb);
            }
        }
        foreach (var child in ownTransform.children.ToList())
        {
            if (child.gameObject.active && !child.destroyed) child.gameObject.Propagate(on, force);
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    internal Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type == typeof(RectTransform) && ownTransform is not RectTransform) SwapToRect();
            return ownTransform;
        }
        foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
        {
            if (GetComponent(required.m_Type0) is null) AddComponent(required.m_Type0);
        }
        Component c;
        Component.Constructing = this;
        try
        {
            c = (Component)Activator.CreateInstance(type, true);
        }
        finally
        {
            Component.Constructing = null;
        }
        c.gameObject = this;
        components.Add(c);
        if (c is MonoBehaviour mb)
        {
            mb.ResetLifeCycle();
            if (activeInHierarchy) mb.Activate();
        }
        return c;
    }

    private void SwapToRect()
    {
        var old = ownTransform;
        var rect = new RectTransform { gameObject = this };
        rect.children = old.children;
        foreach (var child in rect.children) child.parentT = rect;
        rect.parentT = old.parentT;
        if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = rect;
        rect.localPosition = old.localPosition;
        rect.localRotation = old.localRotation;
        rect.localScale = old.localScale;
        components[0] = rect;
        ownTransform = rect;
        old.Unregister();
    }

    private Component GetComponent(Type type) => type == typeof(RectTransform) ? ownTransform as RectTransform : components.FirstOrDefault(type.IsInstanceOfType);

    public T GetComponent<T>()
    {
        foreach (var c in components)
        {
            if (c is T t) return t;
        }
        return default;
    }

    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        return ownTransform.Subtree()
            .Where(t => includeInactive || t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.components.OfType<T>())
            .ToArray();
    }

    /// <summary>
    /// This stub walks every ancestor whether or not its GameObject is active, whereas Unity's
    /// GetComponentInParent without includeInactive skips components on inactive GameObjects.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = ownTransform; t is not null; t = t.parent)
        {
            var found = t.gameObject.GetComponent<T>();
            if (found is not null) return found;
        }
        return default;
    }
}
