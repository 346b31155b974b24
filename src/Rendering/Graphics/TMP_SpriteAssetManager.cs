/*
 * Singleton that owns one TextMeshPro sprite asset per downloaded sprite code and links these into
 * per-message sprite assets as fallbacks. A message gets an empty asset from GetNewSpriteAsset,
 * adds codes with RegisterMessageEmote and drops them all with UnregisterMessageSpriteAsset.
 * Reference counts decide which codes are in use. Providers call CreateSpriteAsset and then
 * TrackLoadedSprite after a download. While enabled, one coroutine pushes new animation frames
 * every frame and another periodically releases sprites that have been unused too long.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TwitchChat.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using Object = UnityEngine.Object;

namespace TwitchChat.Rendering.Graphics;

public class TMP_SpriteAssetManager : MonoBehaviour
{
    // How long a loaded sprite may go unused before its texture memory is reclaimed.
    private const float UnusedSpriteLifetimeSeconds = 300f;
    /// <summary>
    /// With a 300 s lifetime and a check every 30 s, a sprite is released between 300 and 330 s
    /// after it was last used.
    /// </summary>
    private const float ReleaseCheckIntervalSeconds = 30f;

    /// <summary>
    /// Set by the first instance to wake; any later instance destroys its own object.
    /// </summary>
    public static TMP_SpriteAssetManager Instance { get; private set; }

    // All per-emote registries use the same case-sensitive (ordinal) comparison as the providers,
    // so two emotes differing only in case can never collide.
    private readonly Dictionary<string, TMP_SpriteAsset> _spriteAssets = new();
    private readonly Dictionary<string, IBaseSprite> _loadedSprites = new();
    /// <summary>
    /// Animated sprites that are loaded and shown by at least one message; only these are advanced.
    /// </summary>
    private readonly HashSet<IBaseSprite> _activeAnimatedSprites = new();
    /// <summary>
    /// Codes registered per message asset. An asset missing here was not made by GetNewSpriteAsset
    /// and is ignored.
    /// </summary>
    private readonly Dictionary<TMP_SpriteAsset, HashSet<string>> _messageAssetEmotes = new();
    /// <summary>
    /// How many message assets use each code; a missing key means no visible message uses it.
    /// </summary>
    private readonly Dictionary<string, int> _spriteUseCounts = new();
    /// <summary>
    /// When each code was loaded or last stopped being used, which starts its release countdown.
    /// </summary>
    private readonly Dictionary<string, float> _spriteLastUsed = new();

    private TMP_SpriteAsset _emoteAssetTemplate;
    private Coroutine _animationCoroutine;
    private Coroutine _releaseCoroutine;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // DontDestroyOnLoad applies only to root objects, so it is skipped when this object has a
        // parent.
        if (transform.parent == null)
            DontDestroyOnLoad(gameObject);

        _emoteAssetTemplate = CreateSpriteAssetShell();

        var shader = Shader.Find("TextMeshPro/Sprite");
        if (shader == null)
        {
            LogManagerWrapper.LogError("Shader 'TextMeshPro/Sprite' was not found. Badges, emotes and emoji cannot be drawn.");
            shader = Shader.Find("UI/Default");
        }
        _emoteAssetTemplate.material = new Material(shader);
        _emoteAssetTemplate.material.mainTexture = new Texture2D(1, 1);
    }

    private void OnEnable()
    {
        // The ??= keeps a single copy of each loop running, and OnDisable clears the handles so
        // re-enabling starts them again.
        _animationCoroutine ??= StartCoroutine(AnimationUpdateCoroutine());
        _releaseCoroutine ??= StartCoroutine(ReleaseUnusedSpritesCoroutine());
    }

    private void OnDisable()
    {
        if (_animationCoroutine != null)
        {
            StopCoroutine(_animationCoroutine);
            _animationCoroutine = null;
        }

        if (_releaseCoroutine != null)
        {
            StopCoroutine(_releaseCoroutine);
            _releaseCoroutine = null;
        }
    }

    private static TMP_SpriteAsset CreateSpriteAssetShell()
    {
        var asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();

        // Force the asset version to the modern TMP implementation, otherwise runtime code paths assume the legacy system
        // and null-fail when creating glyphs.
        var versionField = typeof(TMP_Asset).GetField("m_Version", BindingFlags.Instance | BindingFlags.NonPublic);
        if (versionField != null)
            versionField.SetValue(asset, "1.1.0");
        else
            LogManagerWrapper.LogError("Could not find m_Version field on TMP_Asset. Sprite assets may not be initialized correctly.");

        return asset;
    }

    public TMP_SpriteAsset GetNewSpriteAsset()
    {
        var asset = CreateSpriteAssetShell();
        // Every message asset shares the template's material. The empty code set is what lets
        // RegisterMessageEmote accept this asset.
        asset.material = _emoteAssetTemplate.material;
        _messageAssetEmotes[asset] = new HashSet<string>();
        return asset;
    }

    public void RegisterMessageEmote(TMP_SpriteAsset messageAsset, string emoteCode)
    {
        // Returns early for an unknown asset or for a code already registered on it, so a message
        // showing the same emote three times adds only 1 to the count.
        if (!_messageAssetEmotes.TryGetValue(messageAsset, out var emotes) || !emotes.Add(emoteCode))
            return;

        _spriteUseCounts.TryGetValue(emoteCode, out var count);
        _spriteUseCounts[emoteCode] = count + 1;

        // If the code's asset does not exist yet, CreateSpriteAsset adds it to this message's
        // fallbacks later.
        if (_spriteAssets.TryGetValue(emoteCode, out var emoteAsset) &&
            messageAsset.fallbackSpriteAssets != null &&
            !messageAsset.fallbackSpriteAssets.Contains(emoteAsset))
        {
            messageAsset.fallbackSpriteAssets.Add(emoteAsset);
        }

        // A sprite that is still downloading is not loaded yet; TrackLoadedSprite adds it once it
        // is loaded and the code is in use.
        if (_loadedSprites.TryGetValue(emoteCode, out var sprite) && sprite.IsAnimated())
            _activeAnimatedSprites.Add(sprite);
    }

    // Called when a message's text is removed from the chat
    public void UnregisterMessageSpriteAsset(TMP_SpriteAsset asset)
    {
        if (!_messageAssetEmotes.TryGetValue(asset, out var emotes))
            return;

        _messageAssetEmotes.Remove(asset);

        foreach (var code in emotes)
        {
            // Every registered code was counted, so the key exists. Example: if two messages share
            // a code, removing one leaves a count of 1 and the sprite stays in use.
            var count = _spriteUseCounts[code] - 1;
            if (count > 0)
            {
                _spriteUseCounts[code] = count;
                continue;
            }

            _spriteUseCounts.Remove(code);
            _spriteLastUsed[code] = Time.unscaledTime;

            if (_loadedSprites.TryGetValue(code, out var sprite))
                _activeAnimatedSprites.Remove(sprite);
        }
    }

    public bool TryGetSpriteAsset(string code, out TMP_SpriteAsset spriteAsset)
    {
        return _spriteAssets.TryGetValue(code, out spriteAsset);
    }

    public void TrackLoadedSprite(IBaseSprite sprite)
    {
        var code = sprite.GetCode();
        // Stamping the load time means a sprite that no message ever registers also becomes
        // releasable after the lifetime.
        _loadedSprites[code] = sprite;
        _spriteLastUsed[code] = Time.unscaledTime;

        if (sprite.IsAnimated() && _spriteUseCounts.ContainsKey(code))
            _activeAnimatedSprites.Add(sprite);
    }

    public TMP_SpriteAsset CreateSpriteAsset(string code, Texture2D texture)
    {
        var asset = InstantiateSpriteGlyph(code, texture);

        // A reload destroys the old asset, and the loop below swaps it for the new one in the
        // fallbacks of every message using the code.
        if (_spriteAssets.TryGetValue(code, out var oldAsset))
            DestroySpriteAsset(oldAsset);

        _spriteAssets[code] = asset;

        foreach (var (messageAsset, emotes) in _messageAssetEmotes)
        {
            if (messageAsset == null || !emotes.Contains(code) || messageAsset.fallbackSpriteAssets == null)
                continue;

            if (oldAsset != null)
                messageAsset.fallbackSpriteAssets.Remove(oldAsset);

            messageAsset.fallbackSpriteAssets.Add(asset);
        }

        return asset;
    }

    private IEnumerator AnimationUpdateCoroutine()
    {
        while (true)
        {
            foreach (var sprite in _activeAnimatedSprites)
            {
                // Only a sprite whose frame changed and that has a live asset is updated.
                if (!sprite.AdvanceFrame() || !_spriteAssets.TryGetValue(sprite.GetCode(), out var asset) || asset == null)
                    continue;

                var texture = sprite.GetCurrentTexture();
                // Each glyph asset has its own material, so changing its texture affects only this
                // code.
                asset.material.mainTexture = texture;
                asset.spriteSheet = texture;
            }

            yield return null;
        }
    }

    private IEnumerator ReleaseUnusedSpritesCoroutine()
    {
        var wait = new WaitForSecondsRealtime(ReleaseCheckIntervalSeconds);
        while (true)
        {
            yield return wait;
            ReleaseUnusedSprites(UnusedSpriteLifetimeSeconds);
        }
    }

    /// <summary>
    /// Destroys the texture of loaded sprites that no visible message has used for at least
    /// <paramref name="unusedForSeconds"/>. Loading a sprite again means a new download, so this trades
    /// bandwidth for memory on long-running sessions. Returns the number of released sprites.
    /// </summary>
    public int ReleaseUnusedSprites(float unusedForSeconds)
    {
        var released = new List<string>();

        // Codes are collected first because the dictionary cannot change while it is being
        // enumerated.
        foreach (var (code, sprite) in _loadedSprites)
        {
            // Sprites held by a visible message can never be released
            if (_spriteUseCounts.ContainsKey(code))
                continue;

            if (!_spriteLastUsed.TryGetValue(code, out var lastUsed) || Time.unscaledTime - lastUsed >= unusedForSeconds)
                released.Add(code);
        }

        foreach (var code in released)
        {
            var sprite = _loadedSprites[code];
            _activeAnimatedSprites.Remove(sprite);
            _loadedSprites.Remove(code);
            _spriteLastUsed.Remove(code);
            sprite.ReleaseTextures();

            if (_spriteAssets.TryGetValue(code, out var asset))
            {
                _spriteAssets.Remove(code);
                DestroySpriteAsset(asset);
            }
        }

        if (released.Count > 0)
            LogManagerWrapper.LogInfo($"Released {released.Count} unused sprites, {_loadedSprites.Count} still loaded");

        return released.Count;
    }

    private static void DestroySpriteAsset(TMP_SpriteAsset asset)
    {
        if (asset == null)
            return;

        // The material is destroyed too, because each glyph asset owns a copy made in
        // InstantiateSpriteGlyph.
        Object.Destroy(asset.material);
        Object.Destroy(asset);
    }

    private TMP_SpriteAsset InstantiateSpriteGlyph(string emoteCode, Texture2D emoteTexture)
    {
        // Clones the version-fixed template and gives the clone its own material copy, so textures
        // set per code stay separate.
        var spriteAsset = Instantiate(_emoteAssetTemplate);
        spriteAsset.material = new Material(_emoteAssetTemplate.material);
        spriteAsset.material.mainTexture = emoteTexture;
        spriteAsset.spriteSheet = emoteTexture;

        // The glyph spans the whole texture. Its bearing is 0 across and the full height up, so it
        // sits on the baseline, and it advances by its width.
        var spriteGlyph = new TMP_SpriteGlyph
        {
            index = 0,
            metrics = new GlyphMetrics(emoteTexture.width, emoteTexture.height, 0, emoteTexture.height, emoteTexture.width),
            glyphRect = new GlyphRect(0, 0, emoteTexture.width, emoteTexture.height)
        };
        spriteAsset.spriteGlyphTable.Add(spriteGlyph);

        var spriteCharacter = new TMP_SpriteCharacter(0, spriteGlyph) { name = emoteCode };
        spriteAsset.spriteCharacterTable.Add(spriteCharacter);
        // The lookup tables must be rebuilt for the new glyph and character to be found.
        spriteAsset.UpdateLookupTables();

        return spriteAsset;
    }
}
