// Stand-in for uGUI's Graphic, MaskableGraphic, Image and RawImage (UnityEngine.UI): they hold colour, sprite/texture
// and settings; nothing is drawn. A graphic lives on a RectTransform.
namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : Behaviour
{
    public Color color { get; set; } = Color.white;

    public bool raycastTarget { get; set; } = true;

    public RectTransform rectTransform => transform as RectTransform;
}

public abstract class MaskableGraphic : Graphic
{
}

public class Image : MaskableGraphic
{
    public enum Type
    {
        Simple,
        Sliced
    }

    public Sprite sprite { get; set; }

    public Type type { get; set; }

    public bool fillCenter { get; set; } = true;
}

public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }

    public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
}
