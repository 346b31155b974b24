// Stand-in for Unity UI's CanvasScaler (UnityEngine.UI): the scale factor a root canvas applies to its screen.
namespace UnityEngine.UI;

public class CanvasScaler : MonoBehaviour
{
    public enum ScaleMode
    {
        ConstantPixelSize,
        ScaleWithScreenSize
    }

    public enum ScreenMatchMode
    {
        MatchWidthOrHeight
    }

    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new(800f, 600f);
    public ScreenMatchMode screenMatchMode { get; set; }

    // ScaleWithScreenSize matches the width (match 0): a 1920 wide screen over a 1920 reference gives 1.
    internal float Factor(Vector2 pixels)
    {
        if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f) return 1f;
        return pixels.x / referenceResolution.x;
    }
}
