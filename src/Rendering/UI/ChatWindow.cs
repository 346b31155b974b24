/*
 * Shows incoming Twitch chat in an on-screen scrolling panel. Messages from the API's OnMessage
 * event go into a queue capped at 100. In the frame after Awake the UI is built. From then on, a
 * coroutine turns up to 5 queued messages into MessageUI rows every 0.1 real-time seconds, keeping
 * at most 25 rows. Rows are stacked bottom-up from newest to oldest, and a fade coroutine hides
 * rows older than the configured TTL, relaying out whenever visibility flips. Config and
 * scene-change events, registered after the UI is built and removed in OnDestroy, reposition and
 * restyle the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using TwitchChat.Core;
using TwitchChat.Integration;
using TwitchChat.Rendering.Graphics;
using TwitchChatAPI;
using TwitchChatAPI.Enums;
using TwitchChatAPI.Objects;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TwitchChat.Rendering.UI;

public class ChatWindow : MonoBehaviour
{
    /// <summary>
    /// Cap on live rows; CreateMessageUI destroys the oldest row before adding one beyond this
    /// count.
    /// </summary>
    private const int MaxMessages = 25;
    /// <summary>
    /// Cap on pending messages; when full, AddMessage drops the oldest queued one, so a burst keeps
    /// only the newest 100.
    /// </summary>
    private const int MaxQueueSize = 100;
    /// <summary>
    /// With 5 per batch every 0.1 seconds, the queue drains at most about 50 messages per second.
    /// </summary>
    private const int MessagesPerBatch = 5;
    private const float MessageQueueIntervalSeconds = 0.1f;
    private const float FadeUpdateIntervalSeconds = 0.1f;
    /// <summary>
    /// Seconds over which a message eases to invisible once it is older than the TTL.
    /// </summary>
    private const float FadeOutDuration = 5f;
    /// <summary>
    /// Distance the labels strip sits below the window, and the lowest manual y position when
    /// labels are shown.
    /// </summary>
    private const float ManualLabelsMargin = 30f;
    private const float MessageVerticalPadding = 4f;
    /// <summary>
    /// Extra height added to the content beyond the summed row heights.
    /// </summary>
    private const float ContentPadding = 20f;

    /// <summary>
    /// Ordered oldest first: index 0 is evicted first, and layout walks the list from the end.
    /// </summary>
    internal readonly List<MessageUI> messageUIs = new();
    private readonly Queue<TwitchChatMessage> messageQueue = new(MaxQueueSize);

    public RectTransform containerRect;
    public ScrollRect scrollRect;
    public RectTransform contentRect;
    /// <summary>
    /// Set only after BuildUI and RegisterListeners succeed; gates the queue coroutine and
    /// UpdateWindowPosition.
    /// </summary>
    public bool isInitialized;

    private GameObject messagesContainer;
    private TextMeshProUGUI statusLabel;
    private Image background;
    private Coroutine fadeCoroutine;

    public int MessageQueueCount => messageQueue.Count;

    private void Awake()
    {
        try
        {
            // Adds a TMP_SpriteAssetManager to this object only when no instance exists yet.
            if (TMP_SpriteAssetManager.Instance == null)
            {
                gameObject.AddComponent<TMP_SpriteAssetManager>();
            }

            ChatFont.Initialize();
            // The queue coroutine waits on isInitialized, so messages arriving before the UI
            // exists just accumulate in the queue.
            StartCoroutine(DelayedInitialization());
            StartCoroutine(ProcessMessageQueueRoutine());

            API.OnMessage += API_OnMessageReceived;
            API.OnConnectionStateChanged += API_OnConnectionStateChanged;
            API.OnConnect += API_OnConnect;

            // Already-established connections skipped the connect event; catch up here.
            if (API.ConnectionState == ConnectionState.Connected)
            {
                API_OnConnect();
            }
        }
        catch (Exception ex)
        {
            LogManagerWrapper.LogError("ChatWindow Awake error: " + ex.Message);
        }
    }

    private void OnDestroy()
    {
        // Removes the same API handlers added in Awake; UnregisterListeners removes the config and
        // scene handlers.
        API.OnMessage -= API_OnMessageReceived;
        API.OnConnectionStateChanged -= API_OnConnectionStateChanged;
        API.OnConnect -= API_OnConnect;

        UnregisterListeners();
        ClearAllMessages();
        isInitialized = false;

        if (Plugin.Instance != null)
        {
            Plugin.Instance.OnChatWindowDestroyed();
        }
    }

    private void OnEnable()
    {
        // Started on every enable and stopped in OnDisable, so only one fade loop runs at a time.
        fadeCoroutine = StartCoroutine(FadeRoutine());
    }

    private void OnDisable()
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }
    }

    private void API_OnMessageReceived(TwitchMessage e)
    {
        try
        {
            // Conversion or queueing errors are logged here, so an exception is not thrown back
            // into the API's event invocation.
            AddMessage(e.ToTwitchChatMessage());
        }
        catch (Exception ex)
        {
            LogManagerWrapper.LogError("OnMessageReceived error: " + ex.Message);
        }
    }

    private void API_OnConnectionStateChanged(ConnectionState state)
    {
        // A disconnect clears both the pending queue and the shown rows.
        if (state == ConnectionState.Disconnected)
        {
            ClearAllMessages();
        }

        UpdateLabels();
    }

    private void API_OnConnect()
    {
        UpdateLabels();

        // Emotes load for the joined channel; emojis below load with a null channel, like the
        // global badges.
        StartCoroutine(TwitchEmotes.Instance.Load(API.Channel));

        // Badges: load for the joined channel, then global scope (channel null).
        StartCoroutine(TwitchBadges.Instance.Load(API.Channel));
        StartCoroutine(TwitchBadges.Instance.Load(null));

        StartCoroutine(TwitchEmojis.Instance.Load(null));
    }

    public void AddMessage(TwitchChatMessage message)
    {
        // Null messages are ignored; nothing else is validated here.
        if (message == null) return;

        if (messageQueue.Count >= MaxQueueSize)
        {
            // Example: with 100 messages queued, a new one first discards the oldest, leaving 100.
            messageQueue.Dequeue();
        }

        messageQueue.Enqueue(message);
    }

    private IEnumerator ProcessMessageQueueRoutine()
    {
        // Stays here until DelayedInitialization sets the flag, so the container and layout fields
        // exist before any row is made.
        yield return new WaitUntil(() => isInitialized);
        // One wait object is reused each pass; real-time seconds keep draining independent of
        // Time.timeScale.
        WaitForSecondsRealtime wait = new(MessageQueueIntervalSeconds);

        while (true)
        {
            if (messageQueue.Count > 0)
            {
                ProcessMessageBatch();
            }

            yield return wait;
        }
    }

    private void ProcessMessageBatch()
    {
        // Each message is built in its own try block, so one failing message is logged and the
        // rest of the batch still gets rows.
        for (int i = 0; i < MessagesPerBatch && messageQueue.Count > 0; i++)
        {
            var message = messageQueue.Dequeue();

            try
            {
                CreateMessageUI(message);
            }
            catch (Exception ex)
            {
                LogManagerWrapper.LogError("Error creating chat message: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        // Layout runs once per batch rather than once per row.
        UpdateMessageOrderAndPositions();
    }

    private void CreateMessageUI(TwitchChatMessage message)
    {
        if (messageUIs.Count >= MaxMessages)
        {
            messageUIs[0].Destroy();
            messageUIs.RemoveAt(0);
        }

        var messageUI = new MessageUI(messagesContainer, message);
        messageUIs.Add(messageUI);
        // Layout is passed as a callback, so rows reflow again once their assets are loaded and
        // their text is set.
        StartCoroutine(messageUI.LoadAssetsAndSetText(UpdateMessageOrderAndPositions));
    }

    public void ClearAllMessages()
    {
        messageQueue.Clear();
        foreach (var messageUI in messageUIs)
        {
            messageUI.Destroy();
        }
        messageUIs.Clear();
    }

    private void UpdateMessageOrderAndPositions()
    {
        // Live handler callbacks can land after the MonoBehaviour is torn down; avoid touching destroyed fields.
        if (contentRect == null || messageUIs.Count == 0 || !containerRect.gameObject.activeInHierarchy)
        {
            return;
        }

        float currentY = 0f;
        // Walks newest to oldest, stacking upward from y 0. Example: newest preferred height 20
        // sits at y 0 with height 24, an older one of 16 sits at y 24 with height 20, and the
        // content height becomes 44 + 20 = 64.
        for (int i = messageUIs.Count - 1; i >= 0; i--)
        {
            var messageUI = messageUIs[i];
            // Faded rows take no space, so visible rows close the gap.
            if (!messageUI.isVisible)
            {
                continue;
            }

            var rect = messageUI.container.GetComponent<RectTransform>();
            float messageHeight = messageUI.text.preferredHeight + MessageVerticalPadding;

            rect.sizeDelta = new Vector2(0, messageHeight);
            rect.anchoredPosition = new Vector2(0, currentY);

            currentY += messageHeight;
        }

        contentRect.sizeDelta = new Vector2(0, currentY + ContentPadding);
        // Zero scrolls to the bottom, where the newest message sits.
        scrollRect.verticalNormalizedPosition = 0f;
    }

    private IEnumerator DelayedInitialization()
    {
        // Built in its own frame, outside Awake, so a failure here is logged instead of breaking Awake.
        yield return new WaitForEndOfFrame();

        try
        {
            // BuildUI must run before RegisterListeners, since the listeners call methods that
            // read the built fields.
            BuildUI();
            RegisterListeners();
            isInitialized = true;
            UpdateLabels();
            UpdateWindowPosition();
        }
        catch (Exception ex)
        {
            LogManagerWrapper.LogError("DelayedInitialization error: " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    private void BuildUI()
    {
        // The container is parented to this object's parent when there is one, otherwise to this
        // object.
        containerRect = CreateRect("ChatWindowContainer", transform.parent != null ? transform.parent : transform);

        BuildLabels();

        background = containerRect.gameObject.AddComponent<Image>();
        // Black background; only its alpha follows config.
        background.color = new Color(0f, 0f, 0f, ConfigManager.BackgroundOpacity);

        var scrollView = CreateRect("ScrollView", containerRect);
        Stretch(scrollView);
        scrollRect = scrollView.gameObject.AddComponent<ScrollRect>();

        var viewport = CreateRect("Viewport", scrollView);
        Stretch(viewport);
        // RectMask2D clips rows that scroll outside the viewport.
        viewport.gameObject.AddComponent<RectMask2D>();

        contentRect = CreateRect("Content", viewport);
        // Content is anchored across the bottom edge with its pivot at the bottom, so setting its
        // height grows it upward.
        contentRect.anchorMin = Vector2.zero;
        contentRect.anchorMax = new Vector2(1f, 0f);
        contentRect.pivot = new Vector2(0.5f, 0f);
        contentRect.sizeDelta = Vector2.zero;

        var messagesArea = CreateRect("MessagesContainer", contentRect);
        messagesArea.anchorMin = Vector2.zero;
        messagesArea.anchorMax = Vector2.one;
        // Rows are inset 5 units on each side and 10 units at top and bottom.
        messagesArea.offsetMin = new Vector2(5f, 10f);
        messagesArea.offsetMax = new Vector2(-5f, -10f);
        messagesContainer = messagesArea.gameObject;

        scrollRect.viewport = viewport;
        scrollRect.content = contentRect;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.scrollSensitivity = 20f;
    }

    /// <summary>
    /// Builds a 48-unit-high strip under the container, shifted down by ManualLabelsMargin, holding
    /// one left-aligned status label.
    /// </summary>
    private void BuildLabels()
    {
        var labels = CreateRect("LabelsContainer", containerRect);
        labels.anchorMin = Vector2.zero;
        labels.anchorMax = new Vector2(1f, 0f);
        labels.pivot = new Vector2(0.5f, 0f);
        labels.sizeDelta = new Vector2(0f, 48f);
        labels.anchoredPosition = new Vector2(0f, -ManualLabelsMargin);

        var keyLabel = CreateRect("ToggleKeyLabel", labels);
        keyLabel.anchorMin = new Vector2(0, 0.5f);
        keyLabel.anchorMax = new Vector2(1, 0.5f);
        keyLabel.pivot = new Vector2(0, 0.5f);
        keyLabel.sizeDelta = new Vector2(0, 24f);
        keyLabel.anchoredPosition = new Vector2(10f, 0f);

        statusLabel = keyLabel.gameObject.AddComponent<TextMeshProUGUI>();
        statusLabel.fontSize = 8f;
        statusLabel.color = Color.white;
        statusLabel.alignment = TextAlignmentOptions.MidlineLeft;
    }

    private static RectTransform CreateRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // worldPositionStays false keeps the new rect's local values as set, so later anchor and
        // offset settings are relative to the parent.
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private void UpdateAppearance()
    {
        foreach (var messageUI in messageUIs)
        {
            messageUI.UpdateFontSize();
        }

        // The status label's alpha follows the text opacity setting; the background alpha has its
        // own setting.
        statusLabel.alpha = ConfigManager.Opacity;

        var color = background.color;
        color.a = ConfigManager.BackgroundOpacity;
        background.color = color;

        UpdateMessageOrderAndPositions();
    }

    internal void UpdateWindowPosition()
    {
        if (!isInitialized)
        {
            return;
        }

        containerRect.gameObject.SetActive(ConfigManager.ShowChatOnScreen);

        // A hidden chat window keeps its width but gets zero height, while the container itself
        // stays active.
        float windowHeight = ConfigManager.ChatWindowVisible ? ConfigManager.Height : 0f;
        containerRect.sizeDelta = new Vector2(ConfigManager.Width, windowHeight);

        var preset = ConfigManager.Preset;
        if (preset == ConfigManager.PositionPreset.Manual)
        {
            // Anchors and pivot at the bottom-left make anchoredPosition a plain offset from the
            // parent's bottom-left corner.
            containerRect.anchorMax = containerRect.anchorMin = containerRect.pivot = Vector2.zero;
            containerRect.anchoredPosition = ClampManualPosition(ConfigManager.ManualPosition);
        }
        else
        {
            Vector2 anchor = PresetAnchor(preset);
            containerRect.anchorMax = containerRect.anchorMin = anchor;
            containerRect.pivot = new Vector2(0.5f, 0.5f);

            // Example: TopLeft anchor (0,1) gives direction (1,-1); with a 400x300 window and
            // buffer 10, the offset is (210,-160), leaving the centre-pivoted window 10 units from
            // the left and top edges.
            Vector2 buffer = new Vector2(ConfigManager.Buffer, ConfigManager.Buffer) + containerRect.sizeDelta / 2f;
            containerRect.anchoredPosition = Vector2.Scale(Vector2.one - 2 * anchor, buffer);
        }

        UpdateAppearance();
    }

    /// <summary>
    /// Any preset not listed, including BottomRight, maps to the bottom-right corner.
    /// </summary>
    private static Vector2 PresetAnchor(ConfigManager.PositionPreset preset) => preset switch
    {
        ConfigManager.PositionPreset.TopLeft => new Vector2(0f, 1f),
        ConfigManager.PositionPreset.TopRight => new Vector2(1f, 1f),
        ConfigManager.PositionPreset.MiddleLeft => new Vector2(0f, 0.5f),
        ConfigManager.PositionPreset.MiddleRight => new Vector2(1f, 0.5f),
        ConfigManager.PositionPreset.BottomLeft => new Vector2(0f, 0f),
        _ => new Vector2(1f, 0f) // BottomRight
    };

    private Vector2 ClampManualPosition(Vector2 position)
    {
        // Returns the position unchanged if the parent is not a RectTransform or has no size yet.
        if (containerRect.parent is not RectTransform canvasRect ||
            canvasRect.rect.width <= 0f ||
            canvasRect.rect.height <= 0f)
        {
            return position;
        }

        // Example: a 1920-wide parent with a 400-wide window limits x to 0–1520; with labels
        // shown, y is at least 30 so the strip below stays on screen. Max keeps the range valid
        // when the window is larger than the parent.
        float labelsMargin = ConfigManager.ShowLabels ? ManualLabelsMargin : 0f;

        return new Vector2(
            Mathf.Clamp(position.x, 0f, Mathf.Max(0f, canvasRect.rect.width - containerRect.sizeDelta.x)),
            Mathf.Clamp(position.y, labelsMargin, Mathf.Max(labelsMargin, canvasRect.rect.height - containerRect.sizeDelta.y)));
    }

    public void UpdateLabels()
    {
        // statusLabel is null until BuildUI has run.
        if (statusLabel == null)
        {
            return;
        }

        statusLabel.gameObject.SetActive(ConfigManager.ShowLabels);

        // While a manual position is being picked, this prompt replaces the connection text.
        if (SettingsMenu.IsSelectingManualModePosition)
        {
            statusLabel.text = "[Click] to set position";
            return;
        }

        if (API.ConnectionState == ConnectionState.Connected)
        {
            statusLabel.text = $"[{ConfigManager.SettingsMenuKey}] Channel: {API.Channel}";
        }
        else
        {
            statusLabel.text = $"[{ConfigManager.SettingsMenuKey}] Connect to Twitch";
        }
    }

    private void RegisterListeners()
    {
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
        // Any config change repositions and restyles the whole window.
        ConfigManager.OnAnyConfigChanged += UpdateWindowPosition;
        ConfigManager.OnShowLabelsChanged += UpdateLabels;
        ConfigManager.OnSettingsMenuKeyChanged += UpdateLabels;
        // A TTL change reapplies fades at once instead of waiting for the next fade tick.
        ConfigManager.OnMessageTTLChanged += UpdateMessageFades;
    }

    private void UnregisterListeners()
    {
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        ConfigManager.OnAnyConfigChanged -= UpdateWindowPosition;
        ConfigManager.OnShowLabelsChanged -= UpdateLabels;
        ConfigManager.OnSettingsMenuKeyChanged -= UpdateLabels;
        ConfigManager.OnMessageTTLChanged -= UpdateMessageFades;
    }

    private void OnActiveSceneChanged(Scene oldScene, Scene newScene)
    {
        UpdateWindowPosition();
    }

    private IEnumerator FadeRoutine()
    {
        WaitForSecondsRealtime wait = new(FadeUpdateIntervalSeconds);

        while (true)
        {
            UpdateMessageFades();
            yield return wait;
        }
    }

    private void UpdateMessageFades()
    {
        bool orderChanged = false;
        float messageTTL = ConfigManager.MessageTTL; // hoisted: this runs every 0.1s

        foreach (var messageUI in messageUIs)
        {
            // Age is measured with local wall-clock time against each row's timestamp.
            float alpha = FadeAlpha((DateTime.Now - messageUI.timestamp).TotalSeconds, messageTTL);

            bool shouldBeVisible = alpha > 0f;
            if (messageUI.isVisible != shouldBeVisible)
            {
                messageUI.isVisible = shouldBeVisible;
                // Deactivating the row removes it from view; layout then closes the gap.
                messageUI.container.SetActive(shouldBeVisible);
                orderChanged = true;
            }

            messageUI.SetFadeAlpha(alpha);
        }

        if (orderChanged)
        {
            UpdateMessageOrderAndPositions();
        }
    }

    // TTL 0 means "no fade"; eases to invisible once past the TTL.
    private static float FadeAlpha(double ageSeconds, float messageTTL)
    {
        if (messageTTL <= 0f || ageSeconds <= messageTTL)
        {
            return 1f;
        }

        // Example: TTL 10 and age 12.5 give a fraction of 0.5, so alpha is 0.75; at age 15 or
        // older, alpha is 0 and the row is hidden.
        float fraction = (float)(ageSeconds - messageTTL) / FadeOutDuration;
        return fraction >= 1f ? 0f : 1f - fraction * fraction;
    }

    /// <summary>
    /// Turns a fraction of the enclosing canvas into canvas units, e.g. (0.5,0.5) on a 1920x1080
    /// canvas gives (960,540).
    /// </summary>
    public Vector2 CalculateManualPosition(Vector2 canvasFraction)
    {
        var canvas = containerRect.GetComponentInParent<Canvas>();
        var canvasRect = canvas.GetComponent<RectTransform>();

        return Vector2.Scale(canvasRect.rect.size, canvasFraction);
    }
}
