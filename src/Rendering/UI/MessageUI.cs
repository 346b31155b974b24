using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TwitchChat.Core;
using TwitchChat.Integration;
using TwitchChat.Rendering.Graphics;
using UnityEngine;
using UnityEngine.UI;

namespace TwitchChat.Rendering.UI;

/// <summary>
/// One chat message on screen. Its tokens and markup come from
/// <see cref="MessageUtilities.Tokenize" /> and <see cref="MessageUtilities.FormatMessageText" />;
/// the sprite assets are loaded by <see cref="LoadAssetsAndSetText" />.
/// </summary>
public class MessageUI {
    public  GameObject        container;
    public  TextMeshProUGUI   text;
    public  Image             background;
    private CanvasGroup       messageCanvasGroup;
    public  TwitchChatMessage twitchChatMessage;
    private TMP_SpriteAsset   _messageSpecificSpriteAsset;
    public  DateTime          timestamp => twitchChatMessage.Timestamp;
    public  bool              isVisible = true;
    /// <summary>
    /// Multiplied with the configured opacity. SetFixedStyle bypasses both until the next
    /// UpdateOpacity, SetFadeAlpha or UpdateFontSize.
    /// </summary>
    private float             messageFadeAlpha = 1f;

    // While loading, sprites that are not ready show their placeholder; afterwards
    // they show their failed text.
    public bool IsLoading { get; private set; } = true;

    // Codes of the sprites whose assets are available.
    private readonly HashSet<string>  _readySprites = new HashSet<string>(StringComparer.Ordinal);

    private List<MessageToken> _badges = new List<MessageToken>();
    private List<MessageToken> _body   = new List<MessageToken>();

    public MessageUI(GameObject parent, TwitchChatMessage chatMessage) {
        twitchChatMessage = chatMessage;

        container = new GameObject("MessageContainer");
        container.transform.SetParent(parent.transform, false);
        RectTransform containerRect = container.AddComponent<RectTransform>();
        // Stretched across the parent's width and pinned to its bottom edge with a bottom pivot;
        // the height starts at zero.
        containerRect.anchorMin = new Vector2(0, 0);
        containerRect.anchorMax = new Vector2(1, 0);
        containerRect.pivot = new Vector2(0.5f, 0);
        containerRect.sizeDelta = new Vector2(0, 0);

        messageCanvasGroup = container.AddComponent<CanvasGroup>();
        messageCanvasGroup.alpha = messageFadeAlpha * ConfigManager.Opacity;

        GameObject bgObj = new GameObject("Background");
        bgObj.transform.SetParent(container.transform, false);
        background = bgObj.AddComponent<Image>();
        // Alpha zero leaves ordinary messages without a visible background. SetBackgroundColor
        // replaces it only for the special kinds.
        background.color = new Color(0.1f, 0.1f, 0.1f, 0f);

        RectTransform bgRect = bgObj.GetComponent<RectTransform>();
        bgRect.anchorMin = new Vector2(0, 0);
        bgRect.anchorMax = new Vector2(1, 1);
        // The zero offsets set next leave the background covering the whole container.
        bgRect.sizeDelta = new Vector2(-8, -2);
        bgRect.offsetMin = new Vector2(0, 0);
        bgRect.offsetMax = new Vector2(0, 0);

        GameObject textObj = new GameObject("Text");
        textObj.transform.SetParent(container.transform, false);
        text = textObj.AddComponent<TextMeshProUGUI>();
        text.fontSize = ConfigManager.FontSize;
        text.color = Color.white;
        text.raycastTarget = false;
        text.richText = true;
        text.alignment = TextAlignmentOptions.BottomLeft;
        text.overflowMode = TextOverflowModes.Overflow;

        RectTransform textRect = textObj.GetComponent<RectTransform>();
        textRect.anchorMin = new Vector2(0, 0);
        textRect.anchorMax = new Vector2(1, 1);
        textRect.sizeDelta = Vector2.zero;
        // Insets the text 5 units on each side and 1 unit top and bottom.
        textRect.offsetMin = new Vector2(5, 1);
        textRect.offsetMax = new Vector2(-5, -1);
    }

    /// <summary>
    /// Tokenizes the message, shows it at once with every cached sprite, then loads the
    /// remaining sprites one after another and updates the text as each arrives.
    /// </summary>
    public IEnumerator LoadAssetsAndSetText(Action onTextChanged) {
        SetBackgroundColor();
        (_badges, _body) = MessageUtilities.Tokenize(
            twitchChatMessage, TwitchChatAPI.API.Channel);

        // Tokenize uses the API's current channel to look up channel-specific badges and emotes.
        TMP_SpriteAssetManager manager = TMP_SpriteAssetManager.Instance;
        _messageSpecificSpriteAsset = manager?.GetNewSpriteAsset();
        if (_messageSpecificSpriteAsset == null) {
            // No sprite asset: every token keeps its plain text.
            IsLoading = false;
            RefreshText(onTextChanged);
            yield break;
        }

        // A fresh list per message; it collects only the assets this message loaded.
        _messageSpecificSpriteAsset.fallbackSpriteAssets = new List<TMP_SpriteAsset>();

        text.spriteAsset = _messageSpecificSpriteAsset;

        // Each distinct sprite is attempted exactly once, even when it appears several times.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        List<MessageToken> uncached = new List<MessageToken>();
        foreach (MessageToken token in _badges.Concat(_body)) {
            // Duplicates are detected by sprite code; a later token with the same code is neither
            // registered nor loaded again.
            if (token.Sprite == null || !seen.Add(token.Sprite.GetCode())) {
                continue;
            }

            string code = token.Sprite.GetCode();

            // Registered whether or not the asset is cached yet.
            manager.RegisterMessageEmote(_messageSpecificSpriteAsset, code);

            // Already-cached sprites are marked ready before the first writeback, so they never
            // show a placeholder.
            if (manager.TryGetSpriteAsset(code, out _)) {
                _readySprites.Add(code);
            } else {
                uncached.Add(token);
            }
        }

        // First writeback: cached sprites and the plain-text parts.
        RefreshText(onTextChanged);

        foreach (MessageToken token in uncached) {
            TMP_SpriteAsset loaded = null;
            // The callback leaves loaded as null when the asset could not be produced.
            yield return token.LoadAsset(asset => loaded = asset);
            // The container is gone after Destroy, so the coroutine stops before touching
            // destroyed objects. IsLoading then stays true.
            if (container == null) {
                yield break;
            }

            if (loaded == null) {
                // Shown with its failed text once loading is over.
                continue;
            }

            // Different codes can yield the same asset; each asset is added to the fallback list
            // only once.
            if (!_messageSpecificSpriteAsset.fallbackSpriteAssets.Contains(loaded)) {
                _messageSpecificSpriteAsset.fallbackSpriteAssets.Add(loaded);
            }

            _readySprites.Add(token.Sprite.GetCode());
            RefreshText(onTextChanged);
        }

        // Final pass: sprites that never became ready switch from placeholder to failed text.
        IsLoading = false;
        RefreshText(onTextChanged);
    }

    /// <summary>
    /// Composes ``text`` from the current state and sets it only on an actual change,
    /// reporting that change to the caller.
    /// </summary>
    private void RefreshText(Action onTextChanged) {
        string formatted = MessageUtilities.FormatMessageText(
            twitchChatMessage, _badges, _body, _readySprites, IsLoading);
        // Skipping identical text also skips the callback. For example, when every sprite loaded,
        // the final refresh after IsLoading turns false yields the same string and reports
        // nothing.
        if (formatted == text.text) {
            return;
        }

        text.text = formatted;
        onTextChanged?.Invoke();
    }

    private void SetBackgroundColor() {
        // Precedence runs: highlighted, then user notice, then first message, then reward. A
        // message matching several gets only the first colour.
        if (twitchChatMessage.IsHighlightedMessage) {
            background.color = new Color(0.1f, 0.29f, 0.35f, 0.3f); // light blue
        } else if (twitchChatMessage.IsUserNotice) {
            background.color = new Color(0.2f, 0.8f, 0.2f, 0.3f);
        } else if (twitchChatMessage.IsFirstMessage) {
            background.color = new Color(0.54f, 0.17f, 0.89f, 0.3f); // light purple
        } else if (!string.IsNullOrEmpty(twitchChatMessage.CustomRewardId)) {
            background.color = new Color(1f, 0.84f, 0f, 0.3f);
        } // else: transparent
    }

    /// <summary>
    /// The per-message asset goes back to the manager and is destroyed along with the container.
    /// </summary>
    public void Destroy() {
        if (container == null) {
            return;
        }

        if (_messageSpecificSpriteAsset != null) {
            // Unregistered before it is destroyed, so the manager does not keep a reference to a
            // destroyed asset.
            TMP_SpriteAssetManager.Instance?.UnregisterMessageSpriteAsset(_messageSpecificSpriteAsset);
            UnityEngine.Object.Destroy(_messageSpecificSpriteAsset);
        }

        UnityEngine.Object.Destroy(container);
    }

    /// <summary>Re-reads the config for font size and opacity.</summary>
    public void UpdateFontSize() {
        text.fontSize = ConfigManager.FontSize;
        UpdateOpacity();
    }

    /// <summary>Uses the given size and opacity instead of the live config.</summary>
    internal void SetFixedStyle(float fontSize, float opacity) {
        text.fontSize = fontSize;
        messageCanvasGroup.alpha = opacity;
    }

    public void UpdateOpacity() {
        messageCanvasGroup.alpha = messageFadeAlpha * ConfigManager.Opacity;
    }

    public void SetFadeAlpha(float alpha) {
        messageFadeAlpha = alpha;
        UpdateOpacity();
    }
}
