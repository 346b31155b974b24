using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TwitchChat.Integration;
using UnityEngine;
using UnityEngine.Networking;

namespace TwitchChat.Core.Utils;

public class DownloadResult<T>
{
    /// <summary>
    /// A fresh result counts as success with a null Result until Error is set, so callers check
    /// Result as well.
    /// </summary>
    public bool IsSuccess => Error == null;

    public T Result { get; set; }
    public Exception Error { get; set; }
}

public static class NetworkUtils
{
    // Transient failures (timeouts, dropped connections, 5xx) get a couple of linear backoff
    // retries before giving up. Each request is bounded so a stalled connection can't hang
    // indefinitely.
    private const int MaxDownloadAttempts = 3;
    /// <summary>
    /// Three attempts with waits of 1 s and then 2 s give a failing URL at most 3 × 15 + 3 = 48
    /// seconds.
    /// </summary>
    private const int RequestTimeoutSeconds = 15;

    // Graphics are deduped by URL: several coroutines downloading the identical graphic share one
    // request. Entries are removed once the download is done.
    private static readonly Dictionary<string, SharedGraphicDownload> s_InFlightGraphics =
        new Dictionary<string, SharedGraphicDownload>();

    private sealed class SharedGraphicDownload
    {
        public bool Done;
        public DownloadResult<byte[]> Result;
    }

    public static IEnumerator DownloadGraphic(string url, DownloadResult<byte[]> result)
    {
        if (string.IsNullOrEmpty(url))
        {
            result.Error = new ArgumentException("URL is null or empty.", nameof(url));
            yield break;
        }

        if (s_InFlightGraphics.TryGetValue(url, out var shared))
        {
            // Share the outcome (and the data) with whoever is already at it.
            yield return new WaitUntil(() => shared.Done);
        }
        else
        {
            shared = new SharedGraphicDownload { Result = new DownloadResult<byte[]>() };
            s_InFlightGraphics[url] = shared;

            yield return Fetch(url, shared.Result, handler => handler.data);

            // A success with no bytes becomes a failure here, so every coroutine sharing the
            // download sees the same error.
            if (shared.Result.IsSuccess && (shared.Result.Result == null || shared.Result.Result.Length == 0))
                shared.Result.Error = new Exception("Downloaded graphic data is empty.");

            shared.Done = true;
            // Waiters hold their own reference to the shared entry, so removing it doesn't affect
            // them. A later call for this URL starts a new download.
            s_InFlightGraphics.Remove(url);
        }

        result.Result = shared.Result.Result;
        result.Error = shared.Result.Error;
    }

    public static IEnumerator DownloadMetadata<T>(string url, DownloadResult<T> result)
        where T : class
    {
        var json = new DownloadResult<string>();
        yield return Fetch(url, json, handler => handler.text);

        if (!json.IsSuccess)
        {
            result.Error = json.Error;
            yield break;
        }

        // Deserializing on a worker thread lets Unity keep rendering while JSON mass-produces objects.
        var parseTask = Task.Run(() => JsonConvert.DeserializeObject<T>(json.Result));
        yield return new WaitUntil(() => parseTask.IsCompleted);

        if (parseTask.IsFaulted || parseTask.IsCanceled)
        {
            // GetBaseException unwraps the AggregateException the task puts around a JSON error.
            result.Error = parseTask.Exception?.GetBaseException() ?? new Exception("Parsing the metadata was canceled.");
            yield break;
        }

        // JSON "null" gives a null Result while still counting as success.
        result.Result = parseTask.Result;
    }

    private static IEnumerator Fetch<T>(string url, DownloadResult<T> result, Func<DownloadHandler, T> read)
    {
        for (var attempt = 1; ; attempt++)
        {
            bool retryable;

            // Disposed before the backoff wait, so no request is held while waiting.
            using (var request = UnityWebRequest.Get(url))
            {
                request.timeout = RequestTimeoutSeconds;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    result.Result = read(request.downloadHandler);
                    // Clears the error a previous failed attempt left behind.
                    result.Error = null;
                    yield break;
                }

                result.Error = RequestError(request);
                retryable = IsRetryable(request);
            }

            // Non-retryable failures, such as most 4xx responses, stop after the first attempt.
            if (!retryable || attempt == MaxDownloadAttempts)
                yield break;

            LogManagerWrapper.LogWarning($"Retrying {url} after: {result.Error.Message}");
            // A real-time wait, so Time.timeScale neither stretches nor freezes the backoff.
            // Attempt n waits n seconds.
            yield return new WaitForSecondsRealtime(attempt);
        }
    }

    // 429 (too many requests) counts as transient, so give it a chance before failing the result.
    private static bool IsRetryable(UnityWebRequest request) =>
        request.result == UnityWebRequest.Result.ConnectionError || request.responseCode >= 500 || request.responseCode == 429;

    /// <summary>
    /// A response code of 0 means no response arrived, so the status is left out.
    /// </summary>
    private static Exception RequestError(UnityWebRequest request) =>
        new Exception(request.responseCode > 0
            ? $"{request.error} (status {request.responseCode})"
            : request.error);
}
