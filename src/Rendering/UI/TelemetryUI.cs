/*
 * Builds a small top-left overlay panel in code and refreshes it twice a second. The panel shows
 * the Twitch connection state, the active scene, the chat window's queue and message counts, and
 * the names of all canvases found. It is shown or hidden at start from configuration, and failures
 * while building or refreshing are logged rather than thrown.
 */
using TwitchChat.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TwitchChat.Rendering.UI;

public class TelemetryUI : MonoBehaviour
{
    private TextMeshProUGUI telemetryText;
    private RectTransform containerRect;
    private CanvasGroup canvasGroup;
    private const float UpdateIntervalSeconds = 0.5f;
    private float lastUpdateTime;

    private void Awake()
    {
        try
        {
            var canvasGO = new GameObject("TelemetryCanvas");
            canvasGO.transform.SetParent(transform, false);
            var canvas = canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the largest sorting order a canvas accepts, so this overlay draws above the
            // others.
            canvas.sortingOrder = 32767;
            var scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

            var containerGO = new GameObject("TelemetryContainer");
            containerGO.transform.SetParent(canvasGO.transform, false);
            containerRect = containerGO.AddComponent<RectTransform>();
            // Anchored and pivoted at the top-left corner, 10 units in from the left and down from
            // the top, and 300 by 200 in size.
            containerRect.anchorMin = new Vector2(0, 1);
            containerRect.anchorMax = new Vector2(0, 1);
            containerRect.pivot = new Vector2(0, 1);
            containerRect.sizeDelta = new Vector2(300, 200);
            containerRect.anchoredPosition = new Vector2(10, -10);
            var bg = containerGO.AddComponent<Image>();
            bg.color = new Color(0, 0, 0, 0.7f);

            var textGO = new GameObject("TelemetryText");
            textGO.transform.SetParent(containerGO.transform, false);
            var textRect = textGO.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Stretches across the container with a size delta of -20, leaving a 10-unit margin on
            // each side.
            textRect.sizeDelta = new Vector2(-20, -20);
            textRect.anchoredPosition = Vector2.zero;
            telemetryText = textGO.AddComponent<TextMeshProUGUI>();
            telemetryText.fontSize = 12;
            telemetryText.color = Color.white;
            telemetryText.alignment = TextAlignmentOptions.TopLeft;
            // Not a raycast target, so the text does not take pointer input.
            telemetryText.raycastTarget = false;

            canvasGroup = containerGO.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0.8f;

            if (transform.parent == null)
                DontDestroyOnLoad(gameObject);
            // Inactive when configured off, in which case Update never runs; the canvas is a
            // child, so it is hidden as well.
            gameObject.SetActive(ConfigManager.ShowTelemetryUI);
        }
        catch (System.Exception ex)
        {
            // A failure here can leave telemetryText null, and each refresh then throws and is
            // logged by its own catch.
            LogManagerWrapper.LogError("Error initializing TelemetryUI: " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    private void Update()
    {
        // lastUpdateTime starts at 0, so the first refresh comes at 0.5 s and then about every 0.5
        // s of unscaled time.
        if (Time.unscaledTime - lastUpdateTime >= UpdateIntervalSeconds)
        {
            UpdateTelemetryInfo();
            lastUpdateTime = Time.unscaledTime;
        }
    }

    private void UpdateTelemetryInfo()
    {
        try
        {
            var window = Plugin.Instance != null ? Plugin.Instance.chatWindow : null;
            // Finds all active canvases again on every refresh, unsorted.
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);

            var info = new System.Text.StringBuilder();
            info.AppendLine($"Time: {Time.unscaledTime:F2}");
            info.AppendLine($"Twitch Connection: {TwitchChatAPI.API.ConnectionState}");
            info.AppendLine("Scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            info.AppendLine("ChatWindow State: " + (window != null ? "Active" : "Inactive"));
            info.AppendLine("Message Counts:");
            // With no chat window both counts show 0.
            info.AppendLine($"- ChatWindow Queue: {(window != null ? window.MessageQueueCount : 0)}");
            info.AppendLine($"- ChatWindow UI: {(window != null ? window.messageUIs.Count : 0)}");
            info.AppendLine($"Total Canvases: {canvases.Length}");
            info.AppendLine("Canvas List:");
            foreach (var canvas in canvases)
            {
                info.AppendLine("- " + canvas.name);
            }

            telemetryText.text = info.ToString();
        }
        catch (System.Exception ex)
        {
            LogManagerWrapper.LogError("Error updating telemetry info: " + ex.Message + "\n" + ex.StackTrace);
        }
    }
}
