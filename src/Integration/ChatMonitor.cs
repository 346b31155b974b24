using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using TwitchChat;
using TwitchChat.Rendering.UI;

namespace TwitchChat.Integration;

/// <summary>
/// Gives the map tool's screen a second channel: pressing
/// <see cref="ConfigManager.ChatMonitorKey"/> switches the screen between the map
/// and Twitch chat. A switch shows a short burst of static, and the screen light
/// fades to neon purple while chat is shown.
/// </summary>
internal sealed class ChatMonitor : MonoBehaviour
{
    private const byte EventCode = 177;
    private const string EventTag = "TwitchChat.ChatMonitor";

    /// <summary>Seconds the channel-change static lasts.</summary>
    internal const float SwitchSeconds = 0.175f;
    /// <summary>
    /// This is longer than SwitchSeconds, so another press is ignored for about 0.165 s after a
    /// switch ends.
    /// </summary>
    private const float MinSecondsBetweenSwitches = 0.34f;

    private static readonly Vector3 LabelPosition = new(0f, -0.0218f, 0.0768f);
    private static readonly Color LabelColor = Color.white;
    private const float LabelFontSize = 0.072f;
    private const float LabelOutlineWidth = 0.25f;
    private static Material? outlinedLabelMaterial;

    private static ChatMonitor? instance;
    private float switchTime = -1f;
    private float lastSwitchStart = float.NegativeInfinity;

    private MapToolController? tool;
    private ScreenLight? toolLight;
    private TextMeshPro? label;
    private bool wasActive;
    private bool failed;

    private bool chatChannel;   // the channel the player has chosen
    private bool shown;         // whether the screen currently shows chat
    private Material? chatMaterial;
    private ChatMonitorView? view;

    /// <summary>True while the map-tool screen is showing chat.</summary>
    internal static bool ShowingChat => instance != null && instance.shown;

    /// <summary>True while a static channel change is on screen.</summary>
    internal static bool Switching => instance != null && instance.switchTime >= 0f;

    /// <summary>The chat view, so the chat window can read from it.</summary>
    internal static ChatMonitorView? View => instance != null ? instance.view : null;

    private bool WantsChat => chatChannel && ConfigManager.ShowChatOnMap;

    /// <summary>
    /// Strength of the static over a switch: zero at both ends so the switch
    /// starts and finishes cleanly on one channel.
    /// </summary>
    internal static float StaticAt(float progress)
    {
        // Squaring keeps the value at 0 or above and eases the ends. For example, progress 0.25
        // gives sin(π/4)² = 0.5, and 0.5 gives 1. Because of the clamp, anything past 1 gives 0.
        var wave = Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI);
        return wave * wave;
    }

    private void Awake()
    {
        instance = this;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        ConfigManager.OnAnyConfigChanged += UpdateLabel;
    }

    private void OnDestroy()
    {
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        ConfigManager.OnAnyConfigChanged -= UpdateLabel;

        // Put the map material back before this component goes away.
        if (tool != null) Show(false);
        if (view != null) Destroy(view.gameObject);
        // Only clear the shared instance if a newer monitor has not replaced it.
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        // Once set, this stays set for the life of the component, and the monitor never runs
        // again.
        if (failed) return;

        try
        {
            var current = MapToolController.instance;
            if (current != tool) Attach(current);

            if (tool == null)
            {
                if (view != null) view.SetVisible(false);
                return;
            }

            var visible = tool.VisualTransform.gameObject.activeInHierarchy;

            // Only react while the screen is on and no switch is running.
            var canSwitch = !Switching && Time.unscaledTime - lastSwitchStart >= MinSecondsBetweenSwitches;
            if (visible && tool.Active && canSwitch && ConfigManager.ShowChatOnMap && WasPressed(ConfigManager.ChatMonitorKey))
            {
                chatChannel = !chatChannel;
                Broadcast(chatChannel);
                BeginSwitch();
            }

            // Only the change from inactive to active is sent, so others relight the screen
            // whenever the tool comes back out on the chat channel.
            if (tool.Active && !wasActive && WantsChat) Broadcast(true);
            wasActive = tool.Active;

            if (Switching)
            {
                // If the screen is hidden or the option is turned off mid-switch, cut straight to
                // the wanted channel.
                if (visible && ConfigManager.ShowChatOnMap) AdvanceSwitch();
                else EndSwitch();
            }
            else if (WantsChat != shown)
            {
                Show(WantsChat);
            }

            KeepMapInStep();

            view!.Source = Plugin.Instance != null ? Plugin.Instance.chatWindow : null;
            view.SetVisible(visible && (shown || Switching));
        }
        catch (Exception e)
        {
            failed = true;
            LogManagerWrapper.LogError($"Chat monitor stopped: {e.Message}\n{e.StackTrace}");
            if (tool != null) Show(false);
            if (label != null) label.gameObject.SetActive(false);
        }
    }

    private void Attach(MapToolController? current)
    {
        tool = current;
        shown = false;
        switchTime = -1f;
        if (tool == null) return;

        // Adopting the tool mid-look must not replay a switch animation.
        wasActive = tool.Active;
        toolLight = ScreenLight.Find(tool);

        if (view == null)
        {
            // Aspect is the mesh's x extent over its z extent. For example, 0.2 by 0.1 gives 2.
            var size = tool.DisplayMesh.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            view = ChatMonitorView.Create(size.x / size.z);
        }
        view.MapTexture = tool.DisplayMaterial.mainTexture;

        if (chatMaterial == null)
        {
            // This copies the first tool's material so the shader matches. The copy is built once
            // and reused for later tools.
            chatMaterial = new Material(tool.DisplayMaterial) { name = "Twitch Chat Monitor" };
            chatMaterial.SetTexture("_MainTex", view.Texture);
            if (chatMaterial.HasProperty("_EmissionMap")) chatMaterial.SetTexture("_EmissionMap", view.Texture);
        }

        label = CreateLabel(tool.DisplayMesh.transform);
        UpdateLabel();
    }

    /// <summary>Cut to a channel with no transition.</summary>
    private void Show(bool chat)
    {
        switchTime = -1f;
        shown = chat;
        // DisplayMaterial itself is never changed, so assigning it back restores the map.
        tool!.DisplayMesh.sharedMaterial = chat ? chatMaterial : tool.DisplayMaterial;

        if (view != null)
        {
            // Outside a switch the view draws only chat. The map comes from the tool's own
            // material.
            view.ShowMap = false;
            view.Static = 0f;
        }
        if (toolLight != null) toolLight.Set(chat, 0f);
        UpdateLabel();
    }

    /// <summary>Begin changing channel: static and a fade of the screen light.</summary>
    private void BeginSwitch()
    {
        switchTime = 0f;
        // Unscaled time keeps the switch and the cooldown running even when the time scale
        // changes.
        lastSwitchStart = Time.unscaledTime;

        // The chat screen owns the mesh for the whole switch; the half that shows
        // the map draws the live map texture.
        tool!.DisplayMesh.sharedMaterial = chatMaterial;
        view!.MapTexture = tool.DisplayMaterial.mainTexture;
        // The view starts on the channel being left.
        view.ShowMap = !shown;
        view.Static = 0f;

        if (toolLight != null) toolLight.Set(chatChannel, SwitchSeconds);
    }

    /// <summary>Run a switch for a frame, swapping channels halfway through.</summary>
    private void AdvanceSwitch()
    {
        switchTime += Time.unscaledDeltaTime;
        var progress = switchTime / SwitchSeconds;
        view!.Static = StaticAt(progress);

        // The swap happens at the halfway point, where StaticAt peaks at 1, so the channel change
        // is hidden under full static.
        if (progress >= 0.5f && shown != chatChannel)
        {
            shown = chatChannel;
            view.ShowMap = !shown;
            UpdateLabel();
        }

        if (progress >= 1f) EndSwitch();
    }

    private void EndSwitch() => Show(WantsChat);

    /// <summary>
    /// Keeps the map in step with the screen: while the screen shows chat the map
    /// is turned off, and it is turned back on when the map is shown again.
    /// </summary>
    private void KeepMapInStep()
    {
        var map = Map.Instance;
        if (map == null) return;

        // During a switch, follow what the screen is currently drawing.
        var showMap = Switching ? view!.ShowMap : !shown;

        if (!showMap && map.Active)
        {
            map.ActiveSet(false);
        }
        else if (showMap && tool!.Active && !map.Active)
        {
            map.ActiveSet(true);
        }
    }

    private static TextMeshPro CreateLabel(Transform screen)
    {
        var go = new GameObject("Twitch Chat Key Label", typeof(RectTransform));
        go.layer = screen.gameObject.layer;
        go.transform.SetParent(screen, false);
        go.transform.localPosition = LabelPosition;
        go.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);

        var text = go.AddComponent<TextMeshPro>();
        text.rectTransform.sizeDelta = new Vector2(0.15f, 0.01f);
        text.fontSize = LabelFontSize;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.color = LabelColor;
        text.characterSpacing = 8f;
        text.fontStyle = FontStyles.Bold;

        // This falls back to the default font asset. With no font at all, the label keeps
        // TextMeshPro's own material and has no outline.
        var font = text.font != null ? text.font : TMP_Settings.defaultFontAsset;
        if (font != null)
        {
            text.font = font;
            text.fontSharedMaterial = OutlinedMaterial(font.material);
        }
        return text;
    }

    /// <summary>Dark outline around the label, shared by all labels.</summary>
    private static Material OutlinedMaterial(Material font)
    {
        // Built once from the first font seen and shared by every later label.
        if (outlinedLabelMaterial == null)
        {
            outlinedLabelMaterial = new Material(font) { name = "Twitch Chat Key Label" };
            outlinedLabelMaterial.EnableKeyword(ShaderUtilities.Keyword_Outline);
            outlinedLabelMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, LabelOutlineWidth);
            outlinedLabelMaterial.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
            // The face is dilated by the outline width so the outline does not thin the glyphs.
            outlinedLabelMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, LabelOutlineWidth);
        }
        return outlinedLabelMaterial;
    }

    private void UpdateLabel()
    {
        if (label == null) return;
        label.gameObject.SetActive(ConfigManager.ShowChatOnMap);
        // The label names the channel the key switches to, and it flips at the swap midpoint.
        label.text = $"[{KeyName(ConfigManager.ChatMonitorKey)}] VIEW {(shown ? "MAP" : "CHAT")}";
    }

    private static string KeyName(KeyCode key)
    {
        // Alpha7 shows as "7". Other keys show their upper-cased name, such as "TAB".
        if (key is >= KeyCode.Alpha0 and <= KeyCode.Alpha9) return ((int)key - (int)KeyCode.Alpha0).ToString();
        return key.ToString().ToUpperInvariant();
    }

    private static void Broadcast(bool chat)
    {
        // Nothing is sent in single player or outside a room.
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
        // Others only, so the sender never gets its own event. It is sent reliably so a light
        // change is not dropped.
        PhotonNetwork.RaiseEvent(EventCode, new object[] { EventTag, chat },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != EventCode) return;
        if (photonEvent.CustomData is not object[] args || args.Length != 2) return;
        if (args[0] is not string tag || tag != EventTag) return;
        if (args[1] is not bool chat) return;

        try
        {
            foreach (var tool in UnityEngine.Object.FindObjectsByType<MapToolController>(FindObjectsSortMode.None))
            {
                // The local light is driven by BeginSwitch and Show, not by events.
                if (tool == this.tool) continue;
                // A remote tool is matched to the sender through its owner's actor number.
                if (tool.photonView == null || tool.photonView.OwnerActorNr != photonEvent.Sender) continue;

                ScreenLight.Find(tool)?.Set(chat, SwitchSeconds);
            }
        }
        catch (Exception e)
        {
            // A bad event is logged and does not stop the monitor.
            LogManagerWrapper.LogError($"Chat monitor event from player {photonEvent.Sender} failed: {e.Message}");
        }
    }

    /// <summary>
    /// Uses the new input system when the key maps onto it, otherwise
    /// <c>Input.GetKeyDown</c>.
    /// </summary>
    private static bool WasPressed(KeyCode key)
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && TryGetKey(key, out var mapped))
            return keyboard[mapped].wasPressedThisFrame;
        return Input.GetKeyDown(key);
    }

    private static bool TryGetKey(KeyCode keyCode, out Key key)
    {
        // For example, Alpha5 becomes Digit5, Keypad5 becomes Numpad5, LeftControl becomes
        // LeftCtrl, and Return becomes Enter. The parse ignores case, and names with no match fall
        // back to Input.GetKeyDown.
        var name = keyCode.ToString()
            .Replace("Alpha", "Digit").Replace("Keypad", "Numpad")
            .Replace("Control", "Ctrl").Replace("Return", "Enter");
        return Enum.TryParse(name, true, out key) && key != Key.None;
    }

    /// <summary>
    /// The screen's light, blended between its original settings and a neon
    /// purple that is faded in and out.
    /// </summary>
    private sealed class ScreenLight : MonoBehaviour
    {
        /// <summary>Intensity of the neon light.</summary>
        private const float NeonIntensity = 3.5f;
        private const float NeonRange = 2.6f;

        /// <summary>A faint, fast flicker on the neon intensity.</summary>
        private const float HumAmount = 0.08f;
        /// <summary>
        /// With Time.time, the hum has a period of 2π/7.5, about 0.84 s. The neon intensity swings
        /// between about 3.22 and 3.78.
        /// </summary>
        private const float HumSpeed = 7.5f;

        private static readonly Color NeonColor = new(0.72f, 0.12f, 1f);

        private Light? light;
        private Color mapColor;
        private float mapIntensity;
        private float mapRange;

        private float blend;   // 0 = the original light, 1 = neon
        private float target;
        private float fadeSeconds;

        internal static ScreenLight? Find(MapToolController tool)
        {
            // Inactive lights are included. The first direct child light wins.
            foreach (var found in tool.displaySpringTransform.GetComponentsInChildren<Light>(true))
            {
                // Only a light directly under the display spring counts.
                if (found.transform.parent != tool.displaySpringTransform) continue;

                // The original light settings are captured only when the component is first added.
                // Later finds reuse them, so they are never overwritten by purple values.
                var screenLight = found.GetComponent<ScreenLight>();
                if (screenLight == null)
                {
                    screenLight = found.gameObject.AddComponent<ScreenLight>();
                    screenLight.light = found;
                    screenLight.mapColor = found.color;
                    screenLight.mapIntensity = found.intensity;
                    screenLight.mapRange = found.range;
                }
                return screenLight;
            }
            return null;
        }

        /// <summary>Fade to a channel's light over the given time.</summary>
        internal void Set(bool chat, float seconds)
        {
            target = chat ? 1f : 0f;
            fadeSeconds = seconds;
            // A zero or negative time snaps the blend to the target, so Update never divides by a
            // zero fadeSeconds.
            if (seconds <= 0f) blend = target;
            Apply();
        }

        private void Update()
        {
            var changing = blend != target;
            // For example, with a 0.175 s fade at 60 fps, each frame moves the blend by about
            // 0.095, so the fade takes about 11 frames.
            if (changing) blend = Mathf.MoveTowards(blend, target, Time.unscaledDeltaTime / fadeSeconds);
            // While any neon remains, Apply runs every frame so the hum keeps moving.
            if (changing || blend > 0f) Apply();
        }

        private void Apply()
        {
            var amount = Mathf.SmoothStep(0f, 1f, blend);
            var hum = 1f + HumAmount * Mathf.Sin(Time.time * HumSpeed);
            light!.color = Color.Lerp(mapColor, NeonColor, amount);
            light.intensity = Mathf.Lerp(mapIntensity, NeonIntensity * hum, amount);
            light.range = Mathf.Lerp(mapRange, NeonRange, amount);
        }
    }
}
