// Stand-in for Unity's camera, light, canvas and texture base types (UnityEngine, UnityEngine.UI.CanvasScaler lives
// in CanvasScaler.cs): they hold their values; nothing is drawn.
namespace UnityEngine;

public enum FilterMode
{
    Point,
    Bilinear,
    Trilinear
}

public enum TextureWrapMode
{
    Repeat,
    Clamp
}

public enum RenderMode
{
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace
}

public enum CameraClearFlags
{
    Skybox = 1,
    SolidColor = 2
}

public enum RenderTextureFormat
{
    ARGB32
}

public class Texture : Object
{
    public int width { get; set; }
    public int height { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
    public int anisoLevel { get; set; } = 1;
}

public class RenderTexture : Texture
{
    private bool created;

    /// <summary>
    /// The depth and format arguments are dropped and only width and height are kept, whereas
    /// Unity's RenderTexture stores the depth buffer bits and the format it was created with.
    /// </summary>
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
        this.width = width;
        this.height = height;
    }

    public bool useMipMap { get; set; }
    public bool autoGenerateMips { get; set; } = true;

    public bool Create() => created = true;

    public bool IsCreated() => created;

    public void Release() => created = false;
}

public sealed class Camera : Behaviour
{
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; }
    public int cullingMask { get; set; } = -1;
    public float depth { get; set; }
    public bool allowHDR { get; set; } = true;
    public bool allowMSAA { get; set; } = true;
    public bool useOcclusionCulling { get; set; } = true;
    public RenderTexture targetTexture { get; set; }

    private float? fixedAspect;

    // Width over height: as set, else of what the camera renders into (its target texture, else the screen).
    public float aspect
    {
        get => fixedAspect ?? (targetTexture != null && targetTexture.height > 0
            ? (float)targetTexture.width / targetTexture.height
            : (float)Screen.width / Screen.height);
        set => fixedAspect = value;
    }
}

public sealed class Light : Behaviour
{
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
}

[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public Camera worldCamera { get; set; }
    public float planeDistance { get; set; } = 100f;

    // Pixels the canvas covers: the camera's target texture for ScreenSpaceCamera, else the screen.
    internal Vector2 PixelSize()
    {
        var target = renderMode == RenderMode.ScreenSpaceCamera && worldCamera != null ? worldCamera.targetTexture : null;
        return target != null ? new Vector2(target.width, target.height) : new Vector2(Screen.width, Screen.height);
    }

    internal float ScaleFactor()
    {
        var scaler = GetComponent<UI.CanvasScaler>();
        return scaler != null && scaler.enabled ? scaler.Factor(PixelSize()) : 1f;
    }
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
}
