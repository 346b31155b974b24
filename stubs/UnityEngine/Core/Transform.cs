// Stand-in for Unity's Transform and RectTransform (UnityEngine): the hierarchy, local/world placement composed
// through parents, and the UI rect layout (anchors, pivot, offsets, canvas size, world corners).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Transform : Component
{
    internal Transform parentT;
    internal List<Transform> children = new();
    private Vector3 localPos;

    public Transform parent
    {
        get => parentT;
        set => SetParent(value, true);
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, parentT)) return;
        var wasActive = gameObject.activeInHierarchy;
        var pos = position;
        var rot = rotation;
        Detach();
        parentT = parent;
        if (parent is not null) parent.children.Add(this);
        // A new root lands in the active scene, no longer kept across loads.
        else gameObject.dontDestroy = false;
        // Only world position and rotation are restored here, and localScale is left as it was,
        // whereas Unity's worldPositionStays also adjusts the scale to keep the object's size in
        // the world.
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
        }
        var active = gameObject.activeInHierarchy;
        if (active != wasActive) gameObject.Propagate(active);
    }

    internal void Detach()
    {
        parentT?.children.Remove(this);
        parentT = null;
    }

    internal IEnumerable<Transform> Subtree()
    {
        yield return this;
        foreach (var child in children.ToList())
        {
            foreach (var t in child.Subtree()) yield return t;
        }
    }

    /// <summary>
    /// This matches only the name of a direct child, whereas Unity's Transform.Find also accepts a
    /// slash-separated path that descends through several levels.
    /// </summary>
    public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

    public virtual Vector3 localPosition
    {
        get => localPos;
        set => localPos = value;
    }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentT is null ? localRotation : parentT.rotation * localRotation;
        set => localRotation = parentT is null ? value : Quaternion.Conjugate(parentT.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    internal Vector3 ToParent(Vector3 p) => localPosition + localRotation * Vector3.Scale(localScale, p);

    internal Vector3 TransformPoint(Vector3 p) => parentT is null ? ToParent(p) : parentT.TransformPoint(ToParent(p));

    internal Vector3 InverseTransformPoint(Vector3 p)
    {
        var inParent = parentT is null ? p : parentT.InverseTransformPoint(p);
        var s = localScale;
        var q = Quaternion.Conjugate(localRotation) * (inParent - localPosition);
        return new Vector3(s.x == 0 ? 0 : q.x / s.x, s.y == 0 ? 0 : q.y / s.y, s.z == 0 ? 0 : q.z / s.z);
    }
}

public sealed class RectTransform : Transform
{
    private float z;

    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);

    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 anchoredPosition { get; set; }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            var d = value - offsetMin;
            sizeDelta -= d;
            anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            var d = value - offsetMax;
            sizeDelta += d;
            anchoredPosition += Vector2.Scale(d, pivot);
        }
    }

    // The pivot-relative rect: parent size * anchor span + sizeDelta; a root canvas takes the screen (or target).
    public Rect rect
    {
        get
        {
            Vector2 size;
            var canvas = parentT is RectTransform ? null : gameObject.GetComponent<Canvas>();
            if (parentT is RectTransform p) size = Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta;
            else if (canvas != null && canvas.renderMode != RenderMode.WorldSpace) size = canvas.PixelSize() / canvas.ScaleFactor();
            else size = sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    // Where the anchors (blended by the pivot) put the pivot before anchoredPosition, in the parent's space.
    private Vector2 AnchorReference()
    {
        if (parentT is not RectTransform p) return Vector2.zero;
        var r = p.rect;
        return new Vector2(r.x + r.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), r.y + r.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
    }

    public override Vector3 localPosition
    {
        get
        {
            var p = AnchorReference() + anchoredPosition;
            return new Vector3(p.x, p.y, z);
        }
        set
        {
            anchoredPosition = (Vector2)value - AnchorReference();
            z = value.z;
        }
    }

    // Bottom-left, top-left, top-right, bottom-right; screen pixels under a screen-space canvas, else world space.
    public void GetWorldCorners(Vector3[] fourCorners)
    {
        var r = rect;
        var corners = new[] { new Vector3(r.x, r.y, 0), new Vector3(r.x, r.y + r.height, 0), new Vector3(r.x + r.width, r.y + r.height, 0), new Vector3(r.x + r.width, r.y, 0) };
        var top = this;
        while (top.parentT is RectTransform up) top = up;
        var canvas = top.gameObject.GetComponent<Canvas>();
        // Every canvas that is not WorldSpace gives pixel corners here, whereas in Unity only
        // ScreenSpaceOverlay does this. A ScreenSpaceCamera canvas is placed in front of its
        // camera, so Unity returns world-space corners for it.
        var screen = canvas != null && canvas.renderMode != RenderMode.WorldSpace;
        for (var i = 0; i < 4; i++)
        {
            var point = corners[i];
            if (!screen)
            {
                fourCorners[i] = TransformPoint(point);
                continue;
            }
            for (Transform t = this; t != top; t = t.parentT) point = t.ToParent(point);
            var topRect = top.rect;
            var factor = canvas.ScaleFactor();
            fourCorners[i] = new Vector3((point.x - topRect.x) * factor, (point.y - topRect.y) * factor, 0);
        }
    }
}
