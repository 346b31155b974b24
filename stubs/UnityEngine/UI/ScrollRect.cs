// Stand-in for uGUI's ScrollRect, RectMask2D, Selectable and Navigation (UnityEngine.UI): hold their settings;
// the scroll position moves the content.
namespace UnityEngine.UI;

public class ScrollRect : Behaviour
{
    public RectTransform viewport { get; set; }

    public RectTransform content { get; set; }

    public bool horizontal { get; set; } = true;

    public bool vertical { get; set; } = true;

    public float scrollSensitivity { get; set; } = 1f;

    // 0 shows the bottom of the content, 1 its top: setting it moves the content (a child of the viewport) to match.
    public float verticalNormalizedPosition
    {
        get
        {
            if (!Measure(out var hidden, out var bottom) || hidden <= 0f)
                return 0f;
            return Mathf.Clamp01(-bottom / hidden) + 0f; // + 0 turns -0 into 0
        }
        set
        {
            if (!Measure(out var hidden, out var bottom))
                return;
            var position = content.anchoredPosition;
            content.anchoredPosition = new Vector2(position.x, position.y - hidden * Mathf.Clamp01(value) - bottom);
        }
    }

    // How much taller the content is than the viewport, and how far its bottom edge sits above the viewport's.
    private bool Measure(out float hidden, out float bottom)
    {
        hidden = bottom = 0f;
        if (content == null || viewport == null || content.parent != viewport)
            return false;
        var viewHeight = viewport.rect.height;
        hidden = Mathf.Max(0f, content.rect.height - viewHeight);
        bottom = content.anchorMin.y * viewHeight + content.offsetMin.y;
        return true;
    }
}

public class RectMask2D : Behaviour
{
}

public class Selectable : Behaviour
{
    public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
}

public struct Navigation
{
    public enum Mode
    {
        None,
        Automatic = 3,
        Explicit
    }

    public Mode mode { get; set; }

    public Selectable selectOnUp { get; set; }

    public Selectable selectOnDown { get; set; }

    // For the example's `show`: the mode and the up/down neighbours by name.
    public override string ToString() => $"{mode} (up {(selectOnUp != null ? selectOnUp.name : "none")}, down {(selectOnDown != null ? selectOnDown.name : "none")})";
}
