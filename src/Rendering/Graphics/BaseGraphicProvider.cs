/*
 * Keeps a provider's sprites findable by code and turns a sprite into a TextMeshPro sprite asset
 * on demand. TryGetAsset first tries the manager's cache, then a retry cooldown after a failed
 * download, then whether the code is already being fetched. Only the first caller downloads, while
 * the others wait and then read the cache. A loaded texture goes to the manager, which builds and
 * tracks the asset. Subclasses fetch metadata through DownloadAndProcessMetadata and register the
 * results with AddSprites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TwitchChat.Core.Utils;
using TwitchChat.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace TwitchChat.Rendering.Graphics;

public abstract class BaseGraphicProvider<T> where T : IBaseSprite
{
    protected List<T> Sprites = new();

    // Ordinal lookup by code, the codes currently being downloaded and the time of each code's last failed download.
    private readonly Dictionary<string, T> _spritesByCode = new(StringComparer.Ordinal);
    private readonly HashSet<string> _assetsInFlight = new();
    private readonly Dictionary<string, float> _failedAt = new();
    private const float FailedDownloadRetrySeconds = 60f;

    protected bool IsLoading;

    public abstract IEnumerator Load(string channelName = null);

    protected void AddSprites(IEnumerable<T> sprites)
    {
        foreach (var sprite in sprites)
        {
            Sprites.Add(sprite);
            // Every sprite goes into the list, but for a duplicate code only the first one is kept
            // in the lookup.
            _spritesByCode.TryAdd(sprite.GetCode(), sprite);
        }
    }

    internal virtual T GetSprite(string spriteCode, string channelName = null)
    {
        // Returns default(T) when no sprite has the code; the channel name is not used here.
        return _spritesByCode.TryGetValue(spriteCode, out var sprite) ? sprite : default;
    }

    public IEnumerator TryGetAsset(T sprite, Action<TMP_SpriteAsset> callback, string channelName = null)
    {
        var manager = TMP_SpriteAssetManager.Instance;
        if (manager == null)
        {
            callback?.Invoke(null);
            yield break;
        }

        var code = sprite.GetCode();
        if (manager.TryGetSpriteAsset(code, out var cached))
        {
            callback?.Invoke(cached);
            yield break;
        }

        // Recently failed — don't hammer the CDN for every message that uses this sprite.
        if (_failedAt.TryGetValue(code, out var failedTime) && Time.unscaledTime - failedTime < FailedDownloadRetrySeconds)
        {
            // Example: a download that failed at 100 s makes every request for that code return
            // null at once until 160 s.
            callback?.Invoke(null);
            yield break;
        }

        // Another message is already downloading this sprite: wait for it and reuse the result.
        if (!_assetsInFlight.Add(code))
        {
            yield return new WaitUntil(() => !_assetsInFlight.Contains(code));
            // The download callback creates the asset before the finally block clears the
            // in-flight mark, so a null here means that download failed.
            callback?.Invoke(manager.TryGetSpriteAsset(code, out var result) ? result : null);
            yield break;
        }

        try
        {
            yield return Download(sprite, texture =>
            {
                if (texture != null)
                {
                    var asset = manager.CreateSpriteAsset(code, texture);
                    // Only successfully created sprites get tracked, otherwise cleanup leaks entries for sprites that never loaded
                    manager.TrackLoadedSprite(sprite);
                    _failedAt.Remove(code);
                    callback?.Invoke(asset);
                }
                else
                {
                    // A null texture starts the retry cooldown, whether the request failed or the
                    // bytes could not be loaded.
                    _failedAt[code] = Time.unscaledTime;
                    callback?.Invoke(null);
                }
            });
        }
        finally
        {
            _assetsInFlight.Remove(code);
        }
    }

    private IEnumerator Download(T sprite, Action<Texture2D> callback)
    {
        var result = new DownloadResult<byte[]>();
        yield return NetworkUtils.DownloadGraphic(sprite.GetSourceUrl(), result);
        if (result.IsSuccess)
        {
            yield return sprite.SetImageBytes(result.Result);
            // The texture can still be null here if the bytes could not be turned into an image.
            callback(sprite.GetCurrentTexture());
        }
        else
        {
            LogManagerWrapper.LogError($"Failed to download asset for sprite {sprite.GetCode()}: {result.Error.Message}");
            callback(null);
        }
    }

    protected IEnumerator DownloadAndProcessMetadata(string url, Action<List<T>> onCompleted)
    {
        var downloadResult = new DownloadResult<List<T>>();
        yield return NetworkUtils.DownloadMetadata(url, downloadResult);
        if (!downloadResult.IsSuccess || downloadResult.Result == null)
        {
            LogManagerWrapper.LogError($"Failed to download metadata from {url}: {downloadResult.Error?.Message}");
            // On failure onCompleted is never called, so callers must not wait on it.
            yield break;
        }

        onCompleted(downloadResult.Result);
    }
}
