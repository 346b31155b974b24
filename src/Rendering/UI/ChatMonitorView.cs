/*
 * Builds a self-contained chat screen: a camera that draws only layer 31 into a render texture,
 * and a canvas holding a header bar, a masked message viewport, a neon edge glow, an optional map
 * overlay and animated static. Create runs Build, which sets up every field, and leaves the object
 * inactive until SetVisible(true). Each LateUpdate copies the MessageUI list of Source into its
 * own bubbles, removing any that left the source and appending any that follow the newest one it
 * holds. It then lays them out newest-first whenever content or width changed. The header text and
 * the "waiting" label follow the API's connection state.
 */
using System.Collections.Generic;
using TwitchChat.Integration;
using TMPro;
using TwitchChat.Core;
using TwitchChat.Core.Chat;
using TwitchChatAPI;
using TwitchChatAPI.Enums;
using UnityEngine;
using UnityEngine.UI;

namespace TwitchChat.Rendering.UI;

/// <summary>
/// An off-screen chat display, drawn by its own camera into a render texture, which mirrors the messages of an
/// existing chat window and shows the connection state in a header bar.
/// </summary>
public sealed class ChatMonitorView : MonoBehaviour
{
    /// <summary>
    /// Anchors of the safe area as fractions of the canvas, an inset of 4.5% left and right and 5%
    /// top and bottom; header and viewport sit inside it, while the edge glow, map and static cover
    /// the whole canvas.
    /// </summary>
    private static readonly Vector2 SafeMin = new(0.045f, 0.05f);
    private static readonly Vector2 SafeMax = new(0.955f, 0.95f);

    private static readonly Color ScreenColor = new(0.030f, 0.050f, 0.070f, 1f);
    private static readonly Color HeaderColor = new(0.39f, 0.25f, 0.65f, 1f);
    private static readonly Color NeonColor = new(0.78f, 0.30f, 1f, 1f);

    /// <summary>
    /// The camera's culling mask is just this bit (1 &lt;&lt; 31), and the canvas object is put on
    /// this layer.
    /// </summary>
    private const int Layer = 31;
    /// <summary>
    /// Height of the render texture in pixels; Create derives the width from it and the aspect
    /// ratio.
    /// </summary>
    private const int TextureHeight = 512;
    private const float FontSize = 24;
    private const float HeaderHeight = 44;
    private const float HeaderFontSize = 22;
    private const float Padding = 10;
    private const float MessageSpacing = 2;
    private const int EdgeGlowWidth = 26;
    /// <summary>
    /// The static is a 160×160 texture whose shades lie between 30 and 150 inclusive, odd rows
    /// scaled by 0.7, and which moves to a new offset every 1/30 s.
    /// </summary>
    private const int StaticSize = 160;
    private const byte StaticDarkest = 30;
    private const byte StaticBrightest = 150;
    private const float StaticScanlineShade = 0.7f;
    private const float StaticFrameSeconds = 1f / 30f;
    private const string GreyDot = "#9a9a9a";

    /// <summary>
    /// Assigned in Build, so it is set once Create has returned.
    /// </summary>
    public RenderTexture Texture { get; private set; } = null!;

    /// <summary>
    /// The existing chat UI whose message list should be mirrored.
    /// </summary>
    public ChatWindow? Source { get; set; }

    /// <summary>
    /// Both forward to the map RawImage, which starts inactive and is drawn over the chat but under
    /// the static.
    /// </summary>
    public Texture MapTexture { get => mapImage.texture; set => mapImage.texture = value; }
    public bool ShowMap { get => mapImage.gameObject.activeSelf; set => mapImage.gameObject.SetActive(value); }
    /// <summary>
    /// Strength of the static overlay: any value above zero shows it, and its alpha is that value
    /// clamped to 0..1.
    /// </summary>
    public float Static { get; set; }

    /// <summary>
    /// For example, an aspect of 16/9 gives RoundToInt(512 × 1.778) = 910, so a 910×512 texture.
    /// </summary>
    public static ChatMonitorView Create(float aspect)
    {
        GameObject viewObject = new("TwitchChatMonitorView");
        DontDestroyOnLoad(viewObject);
        // Inactive, so LateUpdate does not run until SetVisible(true).
        viewObject.SetActive(false);
        // kept well away from the game world
        viewObject.transform.position = new Vector3(0, -10000, 0);

        ChatMonitorView component = viewObject.AddComponent<ChatMonitorView>();
        component.Build(Mathf.RoundToInt(TextureHeight * aspect), TextureHeight);
        return component;
    }

    public void SetVisible(bool visible)
    {
        // Returns early when already in that state, so repeated calls neither re-sync nor trim the
        // mirror.
        if (gameObject.activeSelf == visible)
        {
            return;
        }

        if (visible)
        {
            // The camera draws into this texture, so it is created again if it is not currently
            // created.
            if (!Texture.IsCreated())
            {
                Texture.Create();
            }

            gameObject.SetActive(true);
            // Syncing and labelling at once means the first frame after showing already holds
            // current content; the dirty flag forces a Layout in the next LateUpdate.
            Sync();
            UpdateLabels();
            layoutDirty = true;
        }
        else
        {
            gameObject.SetActive(false);
            // Deactivation also stops the coroutines that load the messages' assets. The mirror is
            // cut back to before the first message still loading, so the next show's Sync adds
            // those messages again and their loading starts over.
            int firstLoading = messages.FindIndex(message => message.IsLoading);
            // E.g. mirror [A, B(loading), C]: firstLoading is 1, so C and then B are removed from
            // the end and A stays; with nothing loading, firstLoading is -1 and nothing is
            // removed.
            for (int i = messages.Count - 1; firstLoading >= 0 && i >= firstLoading; i--)
            {
                messages[i].Destroy();
                messages.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The mirror's own bubbles, in source order and parented under messagesRect; live is a scratch
    /// set refilled on each Sync with the messages Source currently holds.
    /// </summary>
    private readonly List<MessageUI> messages = new();
    private readonly HashSet<TwitchChatMessage> live = new();

    // Camera and canvas live on a layer of their own, outside the game's normal culling sets.
    private Camera viewCamera = null!;
    private RectTransform messagesRect = null!;
    private TextMeshProUGUI headerLabel = null!;
    private TextMeshProUGUI emptyLabel = null!;
    /// <summary>
    /// Set when bubbles are added or removed or finish loading; layoutWidth is the messages width
    /// at the last Layout, so a change in width also triggers a relayout.
    /// </summary>
    private bool layoutDirty;
    private float layoutWidth;
    private RawImage mapImage = null!;
    private RawImage staticImage = null!;
    /// <summary>
    /// Unscaled seconds gathered since the static last jumped.
    /// </summary>
    private float staticFrameTime;

    private void Build(int width, int height)
    {
        Texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
        {
            name = "TwitchChatMonitor",
            filterMode = FilterMode.Trilinear,
            useMipMap = true,
            autoGenerateMips = true,
            anisoLevel = 4,
            wrapMode = TextureWrapMode.Clamp
        };
        Texture.Create();

        GameObject cameraObject = new("Camera");
        cameraObject.transform.SetParent(transform, false);
        viewCamera = cameraObject.AddComponent<Camera>();
        viewCamera.orthographic = true;
        viewCamera.clearFlags = CameraClearFlags.SolidColor;
        viewCamera.backgroundColor = ScreenColor;
        // Depth -100 makes this camera render before cameras with a higher depth.
        viewCamera.cullingMask = 1 << Layer;
        viewCamera.depth = -100;
        viewCamera.nearClipPlane = 0.1f;
        viewCamera.farClipPlane = 10f;
        viewCamera.allowHDR = false;
        viewCamera.allowMSAA = false;
        viewCamera.useOcclusionCulling = false;
        viewCamera.targetTexture = Texture;

        GameObject canvasObject = new("Canvas");
        canvasObject.layer = Layer;
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        // The canvas sits 1 unit in front of the camera, inside its 0.1–10 clip range.
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = viewCamera;
        canvas.planeDistance = 1f;

        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        // Constant pixel size makes UI units equal texture pixels, so font sizes, paddings and the
        // header height are pixels of the 512-high texture.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

        RectTransform safeArea = CreateRect("Safe Area", canvasObject.transform);
        safeArea.anchorMin = SafeMin;
        safeArea.anchorMax = SafeMax;
        safeArea.offsetMin = Vector2.zero;
        safeArea.offsetMax = Vector2.zero;

        RectTransform header = CreateRect("Header", safeArea);
        header.anchorMin = new Vector2(0f, 1f);
        header.anchorMax = Vector2.one;
        header.pivot = new Vector2(0.5f, 1f);
        // A 44-pixel bar pinned to the top of the safe area and stretched across its width.
        header.sizeDelta = new Vector2(0f, HeaderHeight);
        header.gameObject.AddComponent<Image>().color = HeaderColor;
        headerLabel = CreateLabel("Label", header, HeaderFontSize, TextAlignmentOptions.MidlineLeft);
        headerLabel.rectTransform.offsetMin = new Vector2(Padding + 5f, 0f);
        headerLabel.fontStyle = FontStyles.Bold;

        RectTransform viewport = CreateRect("Viewport", safeArea);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(Padding, Padding);
        // The viewport keeps Padding on the left, right and bottom and starts 5 pixels below the
        // header; RectMask2D clips bubbles that cross its edges.
        viewport.offsetMax = new Vector2(-Padding, -(HeaderHeight + 5));
        viewport.gameObject.AddComponent<RectMask2D>();

        messagesRect = CreateRect("Messages", viewport);
        messagesRect.anchorMin = Vector2.zero;
        messagesRect.anchorMax = Vector2.one;
        messagesRect.offsetMin = Vector2.zero;
        messagesRect.offsetMax = Vector2.zero;

        // Added after messagesRect, so it draws over the messages area, centred in the viewport.
        emptyLabel = CreateLabel("Empty", viewport, FontSize, TextAlignmentOptions.Center);
        emptyLabel.color = new Color(1f, 1f, 1f, 0.5f);

        RectTransform border = CreateRect("Neon Edge", canvasObject.transform);
        border.anchorMin = Vector2.zero;
        border.anchorMax = Vector2.one;
        border.offsetMin = Vector2.zero;
        border.offsetMax = Vector2.zero;
        Image borderImage = border.gameObject.AddComponent<Image>();
        borderImage.sprite = CreateEdgeGlow();
        // Sliced with the centre unfilled, only the 26-pixel edge slices are drawn, so the glow
        // keeps its width however large the canvas is.
        borderImage.type = Image.Type.Sliced;
        borderImage.fillCenter = false;
        borderImage.color = NeonColor;
        borderImage.raycastTarget = false;

        // Created after the chat and glow so they draw over them, with the static added last and
        // on top of the map.
        mapImage = CreateFullImage("Map", canvasObject.transform);
        mapImage.gameObject.SetActive(false);

        staticImage = CreateFullImage("Static", canvasObject.transform);
        staticImage.texture = CreateStatic();
        // Starts disabled; UpdateStatic enables it whenever Static is above zero.
        staticImage.enabled = false;
    }

    private static RawImage CreateFullImage(string name, Transform parent)
    {
        RectTransform rect = CreateRect(name, parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        RawImage image = rect.gameObject.AddComponent<RawImage>();
        image.raycastTarget = false;
        return image;
    }

    // The classic greyscale television snow, with every second row of pixels dimmed so there are
    // scan-lines. The texture is built once; it is shifted around at random to make the static move.
    private static Texture2D CreateStatic()
    {
        Texture2D texture = new(StaticSize, StaticSize, TextureFormat.RGBA32, false)
        {
            name = "TwitchChatMonitorStatic",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Point
        };

        // A fixed seed gives the same pattern on every build; e.g. an odd row with a draw of 100
        // gives a shade of 0.7 × 100 = 70.
        System.Random random = new(1);
        Color32[] pixels = new Color32[StaticSize * StaticSize];
        for (int y = 0; y < StaticSize; y++)
        {
            // odd rows are darker, giving the scan-lines
            float scanline = y % 2 == 0 ? 1f : StaticScanlineShade;
            for (int x = 0; x < StaticSize; x++)
            {
                byte shade = (byte)(scanline * random.Next(StaticDarkest, StaticBrightest + 1));
                pixels[y * StaticSize + x] = new Color32(shade, shade, shade, 255);
            }
        }

        texture.SetPixels32(pixels);
        // Drops the CPU copy of the pixels, so the texture cannot be read back afterwards.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return texture;
    }

    // A white glow that fades inwards from every edge; used as a sliced sprite so the border keeps its
    // width at any screen size.
    private static Sprite CreateEdgeGlow()
    {
        // 26 × 2 + 2 = 54 pixels: a fade of 26 on each side plus two middle rows and columns.
        int size = EdgeGlowWidth * 2 + 2;
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
        {
            name = "TwitchChatMonitorEdgeGlow",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // distance in from the nearest edge
                int depth = Mathf.Min(Mathf.Min(x, y), Mathf.Min((size - 1) - x, (size - 1) - y));
                // squared, so most of the glow sits near the edge and only a faint wash reaches the fade
                float strength = Mathf.Clamp01(1f - ((float)depth / EdgeGlowWidth));
                // E.g. depth 0 gives alpha 255, depth 13 gives 255 × 0.5² ≈ 63, and depth 26 or
                // more gives 0, so the middle 2×2 pixels are transparent.
                pixels[(y * size) + x] = new Color32(255, 255, 255, (byte)(255f * strength * strength));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        // The slice border equals the fade width, so the whole fade lies in the edge slices.
        Vector4 border = new(EdgeGlowWidth, EdgeGlowWidth, EdgeGlowWidth, EdgeGlowWidth);
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
    }

    private void OnDestroy()
    {
        // Destroys every mirrored bubble, then frees the render texture's GPU memory.
        Clear();
        if (Texture != null)
        {
            Texture.Release();
        }
    }

    private void LateUpdate()
    {
        // Sync runs before UpdateLabels so the empty label sees this frame's message count, and
        // Layout runs last so it includes any bubbles Sync changed.
        Sync();
        UpdateLabels();
        UpdateStatic();
        if (layoutDirty || !Mathf.Approximately(layoutWidth, messagesRect.rect.width))
        {
            Layout();
        }
    }

    // The static fades in with its strength, and jumps to a new random offset thirty times a second.
    private void UpdateStatic()
    {
        // E.g. Static 0.4 shows the noise at alpha 0.4; zero or below hides it and skips the rest.
        staticImage.enabled = Static > 0f;
        if (!staticImage.enabled)
        {
            return;
        }

        staticImage.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Static));
        staticFrameTime += Time.unscaledDeltaTime;
        if (staticFrameTime < StaticFrameSeconds)
        {
            return;
        }

        staticFrameTime = 0f;
        // offset into the pattern, in texels
        int offsetX = Random.Range(0, StaticSize);
        // only ever lands on every second row, matching the scan-lines
        int offsetY = Random.Range(0, StaticSize / 2) * 2;

        RectTransform rect = staticImage.transform as RectTransform;
        // each texel covers three screen pixels, and the width keeps the screen's aspect ratio
        float texelsHigh = rect.rect.height / 3f;
        staticImage.uvRect = new Rect(
            offsetX / (float)StaticSize,
            offsetY / (float)StaticSize,
            texelsHigh * rect.rect.width / rect.rect.height / StaticSize,
            texelsHigh / StaticSize
        );
    }

    private void Sync()
    {
        // Without a Source, or when its list is null, the mirror is left exactly as it is.
        IReadOnlyList<MessageUI>? source = Source != null ? Source.messageUIs : null;
        if (source == null)
        {
            return;
        }

        live.Clear();
        foreach (MessageUI message in source)
        {
            live.Add(message.twitchChatMessage);
        }

        // Runs backwards so RemoveAt does not shift indices still to be checked.
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            if (!live.Contains(messages[i].twitchChatMessage))
            {
                messages[i].Destroy();
                messages.RemoveAt(i);
                layoutDirty = true;
            }
        }

        // After the removals every remaining bubble is in the source, so the last one is found
        // there; e.g. mirror [A, B] and source [B, C, D] leaves [B], finds B at 0 and appends C
        // and D.
        int appendFrom = 0;
        if (messages.Count > 0)
        {
            TwitchChatMessage last = messages[^1].twitchChatMessage;
            for (int i = source.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(source[i].twitchChatMessage, last))
                {
                    appendFrom = i + 1;
                    break;
                }
            }
        }

        for (int i = appendFrom; i < source.Count; i++)
        {
            Add(source[i].twitchChatMessage);
        }
    }

    private void Add(TwitchChatMessage message)
    {
        // The bubble is a child of messagesRect; its loading coroutine runs on this component, so
        // deactivating the view stops it, and the callback requests a relayout once the text's
        // height is known.
        MessageUI bubble = new(messagesRect.gameObject, message);
        bubble.SetFixedStyle(FontSize, opacity: 1f);
        messages.Add(bubble);
        layoutDirty = true;
        StartCoroutine(bubble.LoadAssetsAndSetText(() => layoutDirty = true));
    }

    private void Clear()
    {
        foreach (MessageUI message in messages)
        {
            message.Destroy();
        }
        messages.Clear();
        layoutDirty = true;
    }

    // Stacked from the newest message backwards; messages beyond the visible height are hidden.
    private void Layout()
    {
        // Walks from the newest bubble; y is the summed height of all newer bubbles, and each
        // height is the text's preferred height plus 2, e.g. heights 30 and 30 give positions 0,
        // 30 and 60.
        layoutDirty = false;
        layoutWidth = messagesRect.rect.width;

        float y = 0;
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            MessageUI message = messages[i];
            RectTransform rect = (RectTransform)message.container.transform;
            float height = message.text.preferredHeight + MessageSpacing;
            rect.sizeDelta = new Vector2(0, height);
            rect.anchoredPosition = new Vector2(0, y);

            y += height;
            // A bubble stays active while its start lies inside the viewport height; e.g. with 400
            // available, one starting at 390 stays (and is clipped by the mask), while one
            // starting at 400 is hidden.
            message.container.SetActive(y - height < messagesRect.rect.height);
        }
    }

    private void UpdateLabels()
    {
        var state = API.ConnectionState;
        bool connected = state == ConnectionState.Connected;
        string channel = API.Channel;

        // Three forms: a red dot with the channel passed through ChatText.Literal when connected,
        // a grey dot while connecting, and otherwise a grey dot with the settings key as a hint.
        string header = connected
            ? $"<color=#ff4d4d>●</color> twitch.tv/{ChatText.Literal(channel)}"
            : state == ConnectionState.Connecting
                ? $"<color={GreyDot}>●</color> Connecting..."
                : $"<color={GreyDot}>●</color> Not connected  <size=75%><color=#d8d0e8>[{ConfigManager.SettingsMenuKey}] to connect</color></size>";
        SetText(headerLabel, header);

        // Shown only when connected and no bubbles are mirrored; otherwise set to an empty string.
        SetText(emptyLabel, connected && messages.Count == 0 ? "Waiting for chat..." : "");
    }

    private static void SetText(TextMeshProUGUI label, string text)
    {
        // Called every frame from LateUpdate, so the label is only assigned when the string
        // actually differs.
        if (label.text != text)
        {
            label.text = text;
        }
    }

    private static RectTransform CreateRect(string name, Transform parent)
    {
        GameObject gameObject = new(name, typeof(RectTransform));
        // Parented with worldPositionStays false, so the new object keeps its default local
        // position, rotation and scale.
        gameObject.transform.SetParent(parent, false);
        return (RectTransform)gameObject.transform;
    }

    private static TextMeshProUGUI CreateLabel(string name, RectTransform parent, float fontSize, TextAlignmentOptions alignment)
    {
        RectTransform rect = CreateRect(name, parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        // Single line, stretched over its parent: text longer than the width is cut off with an
        // ellipsis instead of wrapping.
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        label.color = Color.white;
        label.alignment = alignment;
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }
}
